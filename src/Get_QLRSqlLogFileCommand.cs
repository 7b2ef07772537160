/*
 * Exposes a cmdlet that streams every physical log file reported by a log reader wrapper to the
 * pipeline. For each pipeline record it checks that a reader was supplied and is open. It then
 * enumerates the reader's log files through a callback that writes each item as a separate output
 * object.
 */
using System;
using System.Management.Automation;
using Quest.LogReader;
using Quest.LogReader.SqlServer;
using Quest.LogReader.SqlServer.Wrappers;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
    /// <summary>
    /// Cmdlet class for Get-QLRSqlLogFile
    /// </summary>
    [Cmdlet("Get", "QLRSqlLogFile")]
    public class Get_QLRSqlLogFileCommand : Cmdlet
    {
        private LogReaderSSWrapper m_reader = null;

        #region Constructors

        public Get_QLRSqlLogFileCommand() : base()
        {
        }

        #endregion

        #region Cmdlet Parameters

        [Parameter(Position = 0, Mandatory = true, 
            HelpMessage = "Quest Log Reader for SQL Server instance")]
        [ValidateNotNullOrEmpty]
        public LogReaderSSWrapper Reader
        {
            get { return m_reader; }
            set { m_reader = value; }
        }

        #endregion

        #region Cmdlet overrides

        protected override void ProcessRecord()
        {
            if (m_reader == null)
            {
                ThrowTerminatingError(new ErrorRecord(new ArgumentException("Log Reader not set."), "ParameterNotSet", ErrorCategory.InvalidArgument, null));
            }
            // This check comes after the null test because ThrowTerminatingError throws, so a null
            // reader never reaches this property access.
            if (m_reader.IsOpen == false)
            {
                ThrowTerminatingError(new ErrorRecord(new ArgumentException("Log Reader is closed."), "LogReaderClosed", ErrorCategory.InvalidOperation, null));
            }

            // Objects are written as the enumerator produces them rather than being collected
            // first.
            m_reader.EnumLogFiles((object data) =>
                {
                    WriteObject(data);
                    return true;
                });
        }

        #endregion
    }
}
