using System.Management.Automation;

using Quest.LogReader.SqlServer.PL.Export;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
    /// <summary>
    /// The 'Out-QLRSqlXml' cmdlet class.
    /// </summary>
    [Cmdlet(VerbsData.Out, "QLRSqlXml")]
    public class Out_QLRSqlXmlCommand : Out_QLRSqlFileCommand
    {
        /// <summary>
        /// Initializes a new instance of the Out-QLRSqlXML class.
        /// </summary>
        public Out_QLRSqlXmlCommand()
        {
        }

        /// <summary>
        /// Creates log file exporter
        /// </summary>
        protected override Exporter CreateExporter()
        {
            // OpenOutStream is called when the export starts, so the output file is opened from
            // BeginProcessing before any record arrives.
            return new ExporterToXml(Full, OpenOutStream());
        }
    }
}
