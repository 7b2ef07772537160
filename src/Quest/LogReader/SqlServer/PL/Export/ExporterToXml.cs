/*
 * Writes exported records as an indented XML document. There is one Record element per record
 * under a single Records root, and each Record holds one child element per column, named after its
 * property. Because CloseOutput is set, disposing the writer also closes the stream. End must run
 * before Close, or the root element stays open.
 */
using System.IO;
using System.Reflection;
using System.Xml;

namespace Quest.LogReader.SqlServer.PL.Export
{
    /// <summary>
    /// An XML document: a Records element holding a Record element a record, with an element a
    /// column.
    /// </summary>
    public class ExporterToXml : Exporter
    {
        private XmlWriter m_writer;

        public ExporterToXml(bool full, Stream stream)
            : base(full)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.CloseOutput = true;
            m_writer = XmlWriter.Create(stream, settings);
        }

        protected override void Begin()
        {
            m_writer.WriteStartDocument();
            m_writer.WriteStartElement("Records");
        }

        /// <summary>
        /// Column names already appear as element names in every Record, so no header is written.
        /// </summary>
        protected override void WriteColumns(PropertyInfo[] columns)
        {
        }

        protected override void WriteRow(PropertyInfo[] columns, object[] values)
        {
            m_writer.WriteStartElement("Record");
            for (int i = 0; i < columns.Length; i++)
                m_writer.WriteElementString(columns[i].Name, Text(values[i]));
            m_writer.WriteEndElement();
        }

        protected override void End()
        {
            m_writer.WriteEndElement();
            m_writer.WriteEndDocument();
        }

        protected override void Close()
        {
            m_writer.Dispose();
        }
    }
}
