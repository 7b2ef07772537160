/*
 * Renders exported records as a bordered HTML table. Begin writes the page head and opens the
 * table, and WriteColumns emits one header row of property names. Each WriteRow then emits a data
 * row, and End closes the tags. Every cell goes through HtmlEncode, so text like <b> shows
 * literally instead of becoming markup.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Quest.LogReader.SqlServer.PL.Export
{
    /// <summary>
    /// An HTML page holding a table: a header row of column names, then a row a record.
    /// </summary>
    public class ExporterToHtm : Exporter
    {
        private StreamWriter m_writer;

        public ExporterToHtm(bool full, Stream stream)
            : base(full)
        {
            m_writer = new StreamWriter(stream);
        }

        protected override void Begin()
        {
            m_writer.WriteLine("<html>");
            m_writer.WriteLine("<head><meta charset=\"utf-8\"></head>");
            m_writer.WriteLine("<body>");
            m_writer.WriteLine("<table border=\"1\">");
        }

        protected override void WriteColumns(PropertyInfo[] columns)
        {
            WriteRow("th", columns.Select(c => c.Name));
        }

        protected override void WriteRow(PropertyInfo[] columns, object[] values)
        {
            WriteRow("td", values.Select(v => Text(v)));
        }

        protected override void End()
        {
            m_writer.WriteLine("</table>");
            m_writer.WriteLine("</body>");
            m_writer.WriteLine("</html>");
        }

        protected override void Close()
        {
            m_writer.Dispose();
        }

        private void WriteRow(string cell, IEnumerable<string> texts)
        {
            // Example: cell "td" with texts "a" and "<b>" writes
            // <tr><td>a</td><td>&lt;b&gt;</td></tr> as one line.
            m_writer.WriteLine("<tr>" + string.Concat(texts.Select(t =>
                "<" + cell + ">" + WebUtility.HtmlEncode(t) + "</" + cell + ">")) + "</tr>");
        }
    }
}
