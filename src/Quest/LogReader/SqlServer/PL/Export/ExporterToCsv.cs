using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Quest.LogReader.SqlServer.PL.Export
{
    /// <summary>
    /// Comma-separated values: a line of column names, then a line a record.
    /// </summary>
    public class ExporterToCsv : Exporter
    {
        private StreamWriter m_writer;

        public ExporterToCsv(bool full, Stream stream)
            : base(full)
        {
            m_writer = new StreamWriter(stream);
        }

        protected override void WriteColumns(PropertyInfo[] columns)
        {
            WriteLine(columns.Select(c => c.Name));
        }

        protected override void WriteRow(PropertyInfo[] columns, object[] values)
        {
            WriteLine(values.Select(v => Text(v)));
        }

        protected override void Close()
        {
            m_writer.Dispose();
        }

        /// <summary>
        /// A field with a comma, quote or line break is quoted, its quotes doubled.
        /// </summary>
        private void WriteLine(IEnumerable<string> fields)
        {
            m_writer.WriteLine(string.Join(",", fields.Select(f =>
                f.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0 ? f : "\"" + f.Replace("\"", "\"\"") + "\"")));
        }
    }
}
