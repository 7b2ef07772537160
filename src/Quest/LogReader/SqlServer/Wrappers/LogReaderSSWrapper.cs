using System;
using System.Collections.Generic;

using Quest.LogReader.SqlServer.PL;

namespace Quest.LogReader.SqlServer.Wrappers
{
    /// <summary>
    /// A loaded log reader, as New-QLRSqlReader hands it to the Get-QLRSql* cmdlets.
    /// </summary>
    public class LogReaderSSWrapper
    {
        private LogReaderSQL m_reader;

        public LogReaderSSWrapper(LogReaderSQL reader)
        {
            m_reader = reader;
        }

        public bool IsOpen
        {
            get { return m_reader.IsLoaded; }
        }

        public void EnumLogFiles(EnumCallback callback)
        {
            foreach (LogFile logFile in m_reader.LogFiles)
            {
                if (!callback(new LogFileWrapper(logFile)))
                    break;
            }
        }

        /// <summary>
        /// The records whose time lies from after to before, both included.
        /// </summary>
        public void EnumRecords(EnumCallback callback, DateTime after, DateTime before)
        {
            EnumBetween(m_reader.Records, delegate(LogRecord r) { return r.Time; }, callback, after, before);
        }

        /// <summary>
        /// The transactions that began from after to before, both included.
        /// </summary>
        public void EnumTransactions(EnumCallback callback, DateTime after, DateTime before)
        {
            EnumBetween(m_reader.Transactions, delegate(LogTransaction t) { return t.Begin; }, callback, after, before);
        }

        /// <summary>
        /// The commands whose time lies from after to before, both included.
        /// </summary>
        public void EnumCommands(EnumCallback callback, DateTime after, DateTime before)
        {
            EnumBetween(m_reader.Commands, delegate(LogCommand c) { return c.Time; }, callback, after, before);
        }

        private static void EnumBetween<T>(IEnumerable<T> items, Func<T, DateTime> time, EnumCallback callback,
            DateTime after, DateTime before)
        {
            foreach (T item in items)
            {
                if (time(item) >= after && time(item) <= before && !callback(item))
                    break;
            }
        }
    }
}
