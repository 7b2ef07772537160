using System.Collections.Generic;

using Quest.DatabaseReader.SqlServer.PL;

namespace Quest.LogReader.SqlServer.PL
{
    /// <summary>
    /// What a log reader loads: the source of its subclass, then these log backups.
    /// </summary>
    public class LoadParameters
    {
        private List<string> m_logBackupFiles = new List<string>();

        /// <summary>
        /// Transaction log backups read after the source, in this order.
        /// </summary>
        public List<string> LogBackupFiles
        {
            get { return m_logBackupFiles; }
        }
    }

    /// <summary>
    /// The online transaction log of a database.
    /// </summary>
    public class OnlineParameters : LoadParameters
    {
        private ConnectParams m_connectParams;

        public ConnectParams ConnectParams
        {
            get { return m_connectParams; }
            set { m_connectParams = value; }
        }
    }

    /// <summary>
    /// The files of a detached database.
    /// </summary>
    public class OfflineParameters : LoadParameters
    {
        private string m_primaryDataFile = string.Empty;
        private List<DetachDataReader.DbFileInfo> m_secondaryDataFiles = new List<DetachDataReader.DbFileInfo>();
        private List<DetachDataReader.DbFileInfo> m_logFiles = new List<DetachDataReader.DbFileInfo>();

        public string PrimaryDataFile
        {
            get { return m_primaryDataFile; }
            set { m_primaryDataFile = value; }
        }

        public List<DetachDataReader.DbFileInfo> SecondaryDataFiles
        {
            get { return m_secondaryDataFiles; }
        }

        public List<DetachDataReader.DbFileInfo> LogFiles
        {
            get { return m_logFiles; }
        }
    }

    /// <summary>
    /// A full database backup.
    /// </summary>
    public class BackupParameters : LoadParameters
    {
        private string m_fullBackupFile = string.Empty;

        public string FullBackupFile
        {
            get { return m_fullBackupFile; }
            set { m_fullBackupFile = value; }
        }
    }
}
