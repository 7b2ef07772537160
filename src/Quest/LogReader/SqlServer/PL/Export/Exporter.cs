using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Quest.LogReader.SqlServer.PL.Export
{
    /// <summary>
    /// Hands the exporter the next record; null when there are no more.
    /// </summary>
    public delegate object ReadRecordCallback();

    /// <summary>
    /// Writes records to an output. The columns are the public properties of the first record, in
    /// declaration order, leaving out those marked [Browsable(false)] unless the export is full.
    /// </summary>
    public abstract class Exporter
    {
        private bool m_full;

        protected Exporter(bool full)
        {
            m_full = full;
        }

        /// <summary>
        /// Reads records until null, writes each, and closes the output at the end.
        /// </summary>
        public void Export(int recordCount, ReadRecordCallback readRecord, IProgressHandler progress)
        {
            try
            {
                Begin();
                PropertyInfo[] columns = null;
                object record;
                while ((record = readRecord()) != null)
                {
                    if (columns == null)
                    {
                        columns = record.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .Where(p => m_full || p.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false).ToArray();
                        WriteColumns(columns);
                    }
                    WriteRow(columns, columns.Select(p => p.GetValue(record)).ToArray());
                }
                End();
            }
            finally
            {
                Close();
            }
        }

        /// <summary>Opens the output; called before the first record is read.</summary>
        protected virtual void Begin()
        {
        }

        /// <summary>Called once, with the first record.</summary>
        protected abstract void WriteColumns(PropertyInfo[] columns);

        protected abstract void WriteRow(PropertyInfo[] columns, object[] values);

        /// <summary>Called after the last record.</summary>
        protected virtual void End()
        {
        }

        protected abstract void Close();

        /// <summary>
        /// A value as text, the same in every culture; null is empty.
        /// </summary>
        protected static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
