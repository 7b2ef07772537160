using System.Management.Automation;

using Quest.LogReader.SqlServer.PL.Export;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
    /// <summary>
    /// The 'Out-QLRSqlCsv' cmdlet class.
    /// </summary>
    [Cmdlet(VerbsData.Out, "QLRSqlCsv")]
    public class Out_QLRSqlCsvCommand : Out_QLRSqlFileCommand
    {
        /// <summary>
        /// Initializes a new instance of the Out-QLRSqlCsv class.
        /// </summary>
        public Out_QLRSqlCsvCommand()
        {
        }

        /// <summary>
        /// Creates log file exporter
        /// </summary>
        protected override Exporter CreateExporter()
        {
            // OpenOutStream is called when the export starts, so the output file is opened from
            // BeginProcessing before any record arrives.
            return new ExporterToCsv(Full, OpenOutStream());
        }
    }
}
