// Stand-in for the reader of detached SQL Server database files, which can't be had here. A
// stand-in database file starts with the header line "<Type> <FileID> <LogicalName>", Type being
// Primary, Secondary or Transaction. The primary file's next header lines list the database's
// other files in the same form; a transaction log file carries log records after its header (see
// LogReaderSQL.cs).
using System;
using System.Collections.Generic;
using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL
{
    public enum DbFileType
    {
        Unknown,
        Primary,
        Secondary,
        Transaction
    }

    public class DetachDataReader
    {
        private List<DbFileInfo> m_files = new List<DbFileInfo>();

        /// <summary>
        /// The type its header gives a file; Unknown for a file without such a header.
        /// </summary>
        public static DbFileType TestFileType(string path)
        {
            DbFileInfo info = new DbFileInfo(path);
            info.Open();
            return info.Type;
        }

        /// <summary>
        /// The primary file and the files that it lists; only the given files' names are known.
        /// </summary>
        public List<DbFileInfo> Files
        {
            get { return m_files; }
        }

        public void Open(string primaryFile, string[] files)
        {
            DbFileInfo primary = new DbFileInfo(primaryFile);
            primary.Open();
            m_files.Add(primary);
            foreach (string line in File.ReadLines(primaryFile))
            {
                if (line.IndexOf('\t') >= 0)
                    break;
                DbFileInfo listed = new DbFileInfo(string.Empty);
                if (listed.ReadHeader(line) && listed.FileID != primary.FileID)
                    m_files.Add(listed);
            }
            foreach (string file in files)
            {
                DbFileInfo given = new DbFileInfo(file);
                given.Open();
                DbFileInfo listed = m_files.Find(f => f.FileID == given.FileID);
                if (listed != null)
                    listed.FileName = given.FileName;
            }
        }

        public void Close()
        {
            m_files.Clear();
        }

        public class DbFileInfo
        {
            private string m_path;
            private string m_fileName = string.Empty;
            private DbFileType m_type = DbFileType.Unknown;
            private int m_fileID;
            private string m_logicalName = string.Empty;

            public DbFileInfo(string path)
            {
                m_path = path;
            }

            /// <summary>
            /// Reads the file's header.
            /// </summary>
            public void Open()
            {
                string header;
                using (StreamReader reader = new StreamReader(m_path))
                    header = reader.ReadLine();
                if (header != null && ReadHeader(header))
                    m_fileName = m_path;
            }

            public void Close()
            {
            }

            public DbFileType Type { get { return m_type; } }
            public int FileID { get { return m_fileID; } }
            public string LogicalName { get { return m_logicalName; } }

            /// <summary>
            /// The file's path; empty until known.
            /// </summary>
            public string FileName
            {
                get { return m_fileName; }
                set { m_fileName = value; }
            }

            internal bool ReadHeader(string line)
            {
                string[] parts = line.Split(new char[] { ' ' }, 3);
                DbFileType type;
                int fileID;
                if (parts.Length < 3 || !Enum.TryParse(parts[0], out type) || !Enum.IsDefined(typeof(DbFileType), type) ||
                    type == DbFileType.Unknown || !int.TryParse(parts[1], out fileID))
                    return false;
                m_type = type;
                m_fileID = fileID;
                m_logicalName = parts[2];
                return true;
            }
        }
    }
}
