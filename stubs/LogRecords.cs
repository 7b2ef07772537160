// Stand-in for what SQL Server's log reader finds in a transaction log: the records, transactions,
// commands, log files and virtual log files that LogReaderSQL.cs computes from the stand-in log
// format described there.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Quest.LogReader.SqlServer.PL
{
    /// <summary>
    /// One log record: a line of the stand-in log format.
    /// </summary>
    public class LogRecord
    {
        private string[] m_fields;
        private DateTime m_time;

        internal LogRecord(string[] fields, DateTime time)
        {
            m_fields = fields;
            m_time = time;
        }

        public string LSN { get { return m_fields[0]; } }
        public DateTime Time { get { return m_time; } }
        public string TransactionID { get { return m_fields[2]; } }
        public string Operation { get { return m_fields[3]; } }
        public string Object { get { return m_fields[4]; } }
        [Browsable(false)]
        public string Data { get { return m_fields[5]; } }
    }

    /// <summary>
    /// The records in load order, with their bounds.
    /// </summary>
    public class LogRecordList : List<LogRecord>
    {
        /// <summary>The lowest LSN; empty when there are no records.</summary>
        public string FirstKey { get { return Count == 0 ? string.Empty : this.Select(r => r.LSN).Min(StringComparer.Ordinal); } }
        /// <summary>The highest LSN; empty when there are no records.</summary>
        public string LastKey { get { return Count == 0 ? string.Empty : this.Select(r => r.LSN).Max(StringComparer.Ordinal); } }
        public DateTime FirstDate { get { return Count == 0 ? DateTime.MinValue : this.Min(r => r.Time); } }
        public DateTime LastDate { get { return Count == 0 ? DateTime.MinValue : this.Max(r => r.Time); } }
    }

    /// <summary>
    /// The records of one transaction ID.
    /// </summary>
    public class LogTransaction
    {
        private string m_transactionID;
        internal string m_name = string.Empty;
        internal DateTime m_begin;
        internal DateTime? m_end;
        internal string m_state = "Active";
        internal int m_records;

        internal LogTransaction(string transactionID, DateTime begin)
        {
            m_transactionID = transactionID;
            m_begin = begin;
        }

        public string TransactionID { get { return m_transactionID; } }
        public string Name { get { return m_name; } }
        public DateTime Begin { get { return m_begin; } }
        /// <summary>The commit or abort time; null while active.</summary>
        public DateTime? End { get { return m_end; } }
        /// <summary>Committed, Aborted or Active.</summary>
        public string State { get { return m_state; } }
        public int Records { get { return m_records; } }
    }

    /// <summary>
    /// A row change that a committed transaction made.
    /// </summary>
    public class LogCommand
    {
        private LogRecord m_record;
        private string m_operation;

        internal LogCommand(LogRecord record, string operation)
        {
            m_record = record;
            m_operation = operation;
        }

        public string LSN { get { return m_record.LSN; } }
        public DateTime Time { get { return m_record.Time; } }
        public string TransactionID { get { return m_record.TransactionID; } }
        /// <summary>INSERT, DELETE or UPDATE.</summary>
        public string Operation { get { return m_operation; } }
        public string Object { get { return m_record.Object; } }
        [Browsable(false)]
        public string Data { get { return m_record.Data; } }
    }

    /// <summary>
    /// A file that log records were read from.
    /// </summary>
    public class LogFile
    {
        private int m_fileID;
        private string m_fileName;
        private List<VirtualLogFile> m_virtualFiles = new List<VirtualLogFile>();

        internal LogFile(int fileID, string fileName)
        {
            m_fileID = fileID;
            m_fileName = fileName;
        }

        public int FileID { get { return m_fileID; } }
        public string FileName { get { return m_fileName; } }
        public List<VirtualLogFile> VirtualFiles { get { return m_virtualFiles; } }
    }

    /// <summary>
    /// The records of one log file that share a virtual log file sequence (the LSN's first field).
    /// </summary>
    public class VirtualLogFile
    {
        private int m_fileID;
        private long m_sequenceNumber;
        private LogRecordList m_records;

        internal VirtualLogFile(int fileID, long sequenceNumber, LogRecordList records)
        {
            m_fileID = fileID;
            m_sequenceNumber = sequenceNumber;
            m_records = records;
        }

        public int FileID { get { return m_fileID; } }
        public long SequenceNumber { get { return m_sequenceNumber; } }
        public string FirstLSN { get { return m_records.FirstKey; } }
        public string LastLSN { get { return m_records.LastKey; } }
        public int Records { get { return m_records.Count; } }
    }
}
