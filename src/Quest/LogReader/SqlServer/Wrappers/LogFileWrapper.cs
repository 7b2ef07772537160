/*
 * Exposes a log file's ID and name and walks its virtual log files in order, handing each one to a
 * callback.
 */
using Quest.LogReader.SqlServer.PL;

namespace Quest.LogReader.SqlServer.Wrappers
{
    /// <summary>
    /// A physical log file that a log reader read.
    /// </summary>
    public class LogFileWrapper
    {
        private LogFile m_logFile;

        public LogFileWrapper(LogFile logFile)
        {
            m_logFile = logFile;
        }

        public int FileID
        {
            get { return m_logFile.FileID; }
        }

        public string FileName
        {
            get { return m_logFile.FileName; }
        }

        public void EnumVirtualFiles(EnumCallback callback)
        {
            foreach (VirtualLogFile virtualFile in m_logFile.VirtualFiles)
            {
                // A callback returning false stops the walk, and the remaining virtual files are
                // not visited.
                if (!callback(virtualFile))
                    break;
            }
        }
    }
}
