using System.IO;
using System.Management.Automation;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
    /// <summary>
    /// The basic functionality of the "Out-QLRSql*" cmdlets that write a file.
    /// </summary>
    public abstract class Out_QLRSqlFileCommand : Out_QLRSqlCommand
    {
        private string m_filePath;

        #region Cmdlet Parameters

        /// <summary>
        /// Output file path
        /// </summary>
        [Parameter(Position = 0, HelpMessage = "Output file path", Mandatory = true), ValidateNotNullOrEmpty]
        public string FilePath
        {
            get { return m_filePath; }
            set { m_filePath = value; }
        }

        #endregion

        /// <summary>
        /// Creates the output file, its path resolved against the current PowerShell location.
        /// </summary>
        protected Stream OpenOutStream()
        {
            return File.Create(GetUnresolvedProviderPathFromPSPath(m_filePath));
        }
    }
}
