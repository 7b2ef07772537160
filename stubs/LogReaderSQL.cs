// Stand-in for SQL Server's transaction log reader, which can't be had here: no package reads
// SQL Server's log, data or backup files. It reads the stand-in formats instead:
// - a log is UTF-8 text, one record a line: LSN <TAB> Time <TAB> TransactionID <TAB> Operation
//   <TAB> Object <TAB> Data. The LSN is vvvvvvvv:bbbbbbbb:ssss in hex (virtual log file
//   sequence : block : slot) and compares as text; Time is yyyy-MM-dd HH:mm:ss. A line without a
//   TAB is a header line; a line whose LSN or time does not parse is skipped with a warning.
// - online: <Database>.ldf in the instance's folder (see SqlServerInstance.cs) is the log.
// - offline: the detached transaction log files (see DetachDataReader.cs) carry records after
//   their header.
// - backups: the header "BACKUP <Database>", then optionally "PASSWORD <password>", which marks
//   an encrypted backup set, then records.
// From the records it computes the transactions (by TransactionID), the commands (the row
// changes of committed transactions), the log files read and their virtual log files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quest.LogReader.SqlServer.PL
{
    public class LogReaderSQL
    {
        private static readonly Regex s_lsn = new Regex("^[0-9A-Fa-f]{8}:[0-9A-Fa-f]{8}:[0-9A-Fa-f]{4}$");
        private static readonly Dictionary<string, string> s_commands = new Dictionary<string, string>
        {
            { "LOP_INSERT_ROWS", "INSERT" }, { "LOP_DELETE_ROWS", "DELETE" }, { "LOP_MODIFY_ROW", "UPDATE" }
        };

        private LogRecordList m_records = new LogRecordList();
        private List<LogTransaction> m_transactions = new List<LogTransaction>();
        private List<LogCommand> m_commands = new List<LogCommand>();
        private List<LogFile> m_logFiles = new List<LogFile>();
        private bool m_agentInstalled;
        private bool m_loaded;

        public LogRecordList Records { get { return m_records; } }
        public List<LogTransaction> Transactions { get { return m_transactions; } }
        public List<LogCommand> Commands { get { return m_commands; } }
        public List<LogFile> LogFiles { get { return m_logFiles; } }
        public bool IsAgentInstalled { get { return m_agentInstalled; } }
        /// <summary>True once a load has run to its end.</summary>
        public bool IsLoaded { get { return m_loaded; } }

        public void LoadOnline(OnlineParameters parameters, ICallbackHandler callback)
        {
            ConnectParams cp = parameters.ConnectParams;
            string folder = Stubs.SqlServerInstance.Folder(cp.Server);
            string log = Path.Combine(folder, cp.Database + ".ldf");
            if (!File.Exists(log))
                throw new Exception(string.Format("Cannot open database '{0}' on server '{1}'.", cp.Database, cp.Server));
            m_agentInstalled = File.Exists(Path.Combine(folder, "agent"));
            Load(new string[] { log }, parameters, callback);
        }

        public void LoadOffline(OfflineParameters parameters, ICallbackHandler callback)
        {
            Load(parameters.LogFiles.Select(f => f.FileName), parameters, callback);
        }

        public void LoadBackup(BackupParameters parameters, ICallbackHandler callback)
        {
            Load(new string[] { parameters.FullBackupFile }, parameters, callback);
        }

        private void Load(IEnumerable<string> sources, LoadParameters parameters, ICallbackHandler callback)
        {
            List<string> files = new List<string>(sources);
            int firstLogBackup = files.Count;
            files.AddRange(parameters.LogBackupFiles);

            IProgressHandler progress = callback as IProgressHandler;
            if (progress != null)
                progress.InitSteps(files.Select(f => Path.GetFileName(f)).ToArray());
            for (int i = 0; i < files.Count; i++)
            {
                if (progress != null)
                    progress.StartStep(i, "Read " + Path.GetFileName(files[i]));
                if (!LoadFile(files[i], i + 1, i >= firstLogBackup, callback, progress))
                    return;
                if (progress != null)
                    progress.FinishStep();
            }
            Summarize();
            m_loaded = true;
        }

        /// <summary>
        /// Reads the records of one file; false when the load was canceled.
        /// </summary>
        private bool LoadFile(string path, int fileID, bool logBackup, ICallbackHandler callback, IProgressHandler progress)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            LogFile logFile = new LogFile(fileID, path);
            m_logFiles.Add(logFile);
            LogRecordList fileRecords = new LogRecordList();
            int percent = -1;

            for (int n = 0; n < lines.Length; n++)
            {
                if (callback.IsCanceled)
                    return false;
                if (progress != null && (n + 1) * 100 / lines.Length != percent)
                {
                    percent = (n + 1) * 100 / lines.Length;
                    progress.ProgressStep(percent);
                }

                if (lines[n].IndexOf('\t') < 0)
                {
                    if (lines[n].StartsWith("PASSWORD "))
                        CheckPassword(path, lines[n].Substring("PASSWORD ".Length), callback);
                    continue;
                }

                string[] fields = lines[n].Split(new char[] { '\t' }, 6);
                Array.Resize(ref fields, 6);
                for (int k = 0; k < fields.Length; k++)
                    fields[k] = fields[k] ?? string.Empty;
                DateTime time;
                if (!s_lsn.IsMatch(fields[0]) || !DateTime.TryParseExact(fields[1], "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                {
                    callback.ShowWarning(string.Format("{0}, line {1}: the LSN or time does not parse; the line is skipped.", path, n + 1));
                    continue;
                }

                if (logBackup && fileRecords.Count == 0 && m_records.Count > 0 &&
                    string.CompareOrdinal(fields[0], m_records[m_records.Count - 1].LSN) <= 0)
                {
                    string message = string.Format("The log backup '{0}' is out of sequence: its first LSN {1} is not above {2}.",
                        path, fields[0], m_records[m_records.Count - 1].LSN);
                    if (!callback.QueryContinue("LogSequence", false, message))
                        throw new Exception(message);
                }

                LogRecord record = new LogRecord(fields, time);
                m_records.Add(record);
                fileRecords.Add(record);
            }

            foreach (IGrouping<string, LogRecord> sequence in fileRecords.GroupBy(r => r.LSN.Substring(0, 8)))
            {
                LogRecordList records = new LogRecordList();
                records.AddRange(sequence);
                logFile.VirtualFiles.Add(new VirtualLogFile(fileID, Convert.ToInt64(sequence.Key, 16), records));
            }
            return true;
        }

        /// <summary>
        /// An encrypted backup set asks for its password once.
        /// </summary>
        private static void CheckPassword(string path, string password, ICallbackHandler callback)
        {
            string given;
            if (!callback.QueryPassword(path, out given))
                throw new Exception(string.Format("No password was given for backup set '{0}'.", path));
            if (given != password)
                throw new Exception(string.Format("Invalid password for backup set '{0}'.", path));
        }

        /// <summary>
        /// Groups the records into transactions, and the row changes of committed ones into commands.
        /// </summary>
        private void Summarize()
        {
            Dictionary<string, LogTransaction> byID = new Dictionary<string, LogTransaction>();
            foreach (LogRecord record in m_records)
            {
                if (record.TransactionID == string.Empty)
                    continue;
                LogTransaction transaction;
                if (!byID.TryGetValue(record.TransactionID, out transaction))
                {
                    transaction = new LogTransaction(record.TransactionID, record.Time);
                    byID.Add(record.TransactionID, transaction);
                    m_transactions.Add(transaction);
                }
                transaction.m_records++;
                if (record.Operation == "LOP_BEGIN_XACT")
                {
                    transaction.m_name = record.Data;
                    transaction.m_begin = record.Time;
                }
                else if (record.Operation == "LOP_COMMIT_XACT" || record.Operation == "LOP_ABORT_XACT")
                {
                    transaction.m_end = record.Time;
                    transaction.m_state = record.Operation == "LOP_COMMIT_XACT" ? "Committed" : "Aborted";
                }
            }

            foreach (LogRecord record in m_records)
            {
                string operation;
                LogTransaction transaction;
                if (s_commands.TryGetValue(record.Operation, out operation) &&
                    byID.TryGetValue(record.TransactionID, out transaction) && transaction.State == "Committed")
                    m_commands.Add(new LogCommand(record, operation));
            }
        }
    }
}
