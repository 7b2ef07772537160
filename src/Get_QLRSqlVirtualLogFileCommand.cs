/*
 * Provides a cmdlet that lists virtual log files, chosen by one of two parameter sets. With
 * InputObject, log file wrappers arrive as arguments or from the pipeline, and each one's virtual
 * files are enumerated directly. With FileID, the default set, an open reader's physical log files
 * are walked, and only those whose FileID appears in the optional ID list have their virtual files
 * enumerated. In both paths each virtual file is written to the pipeline as soon as its callback
 * receives it.
 */
using System;
using System.Management.Automation;
using Quest.LogReader;
using Quest.LogReader.SqlServer;
using Quest.LogReader.SqlServer.Wrappers;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
    /// <summary>
    /// Cmdlet class for Get-QLRSqlVirtualLogFile
    /// </summary>
    [Cmdlet("Get", "QLRSqlVirtualLogFile", DefaultParameterSetName = "FileID")]
    public class Get_QLRSqlVirtualLogFileCommand : PSCmdlet
    {
        private LogFileWrapper[] m_logFiles = null;
        /// <summary>
        /// Null means no filter, so in the FileID set every physical log file is matched.
        /// </summary>
        private int[] m_logFileIDs = null;
        private LogReaderSSWrapper m_reader = null;

        #region Constructors

        public Get_QLRSqlVirtualLogFileCommand() : base()
        {
        }

        #endregion

        #region Cmdlet Parameters

        [Parameter(Position = 0, Mandatory = true, ValueFromPipeline = true,
            HelpMessage = "Physical log file",
            ParameterSetName = "InputObject")]
        public LogFileWrapper[] LogFile
        {
            get { return m_logFiles; }
            set { m_logFiles = value; }
        }

        [Parameter(Position = 0, Mandatory = true,
            HelpMessage = "Quest Log Reader for SQL Server instance",
            ParameterSetName = "FileID")]
        public LogReaderSSWrapper Reader
        {
            get { return m_reader; }
            set { m_reader = value; }
        }

        /// <summary>
        /// FileID is not mandatory, so it may be omitted. It can bind from piped integers or from a
        /// FileID property on piped objects.
        /// </summary>
        [Parameter(Position = 1, ValueFromPipeline=true, ValueFromPipelineByPropertyName=true,
            HelpMessage = "Physical log file ID",
            ParameterSetName = "FileID")]
        public int[] FileID
        {
            get { return m_logFileIDs; }
            set { m_logFileIDs = value; }
        }

        #endregion

        #region Cmdlet overrides

        protected override void ProcessRecord()
        {
            // PowerShell resolves ParameterSetName from the bound parameters. The default branch
            // handles any name not covered by the cases below.
            switch (ParameterSetName)
            {
                default:
                    ThrowTerminatingError(new ErrorRecord(new ArgumentException("Invalid Parameter set"), "ParameterNotSet", ErrorCategory.InvalidArgument, null));
                    break;
                case "InputObject":
                    if (m_logFiles == null)
                    {
                        ThrowTerminatingError(new ErrorRecord(new ArgumentException("Log File not set."), "ParameterNotSet", ErrorCategory.InvalidArgument, null));
                    }
                    // An empty array produces no output and no error.
                    foreach (LogFileWrapper logFile in m_logFiles)
                    {
                        logFile.EnumVirtualFiles((object data) =>
                            {
                                WriteObject(data);
                                return true;
                            });
                    }
                    break;
                case "FileID":
                    if (m_reader == null)
                    {
                        ThrowTerminatingError(new ErrorRecord(new ArgumentException("Log Reader not set."), "ParameterNotSet", ErrorCategory.InvalidArgument, null));
                    }
                    if (m_reader.IsOpen == false)
                    {
                        ThrowTerminatingError(new ErrorRecord(new ArgumentException("Log Reader is closed."), "LogReaderClosed", ErrorCategory.InvalidOperation, null));
                    }
                    m_reader.EnumLogFiles((object data) =>
                        {
                            // The cast assumes the reader's enumerator passes LogFileWrapper
                            // instances; any other type throws InvalidCastException.
                            LogFileWrapper lf = (LogFileWrapper)data;
                            bool fileMatched = true;
                            if (m_logFileIDs != null)
                            {
                                // Array.IndexOf does a linear search. For example, with IDs {1,
                                // 3}, a file with FileID 2 is skipped, while files 1 and 3 are
                                // expanded.
                                fileMatched = (Array.IndexOf(m_logFileIDs, lf.FileID) >= 0);
                            }
                            if (fileMatched == true)
                            {
                                lf.EnumVirtualFiles((object vfile) =>
                                    {
                                        WriteObject(vfile);
                                        return true;
                                    });
                            }
                            return true;
                        });
                    break;
            }
        }

        #endregion
    }
}
