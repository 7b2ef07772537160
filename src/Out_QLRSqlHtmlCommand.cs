using System.Management.Automation;

using Quest.LogReader.SqlServer.PL.Export;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
	/// <summary>
    /// The 'Out-QLRSqlHTML' cmdlet class.
	/// </summary>
	[Cmdlet(VerbsData.Out, "QLRSqlHtml")]
    public class Out_QLRSqlHtmlCommand : Out_QLRSqlFileCommand
	{
        /// <summary>
        /// Initializes a new instance of the Out-QLRSqlHTML class.
        /// </summary>
        public Out_QLRSqlHtmlCommand()
		{
		}

        /// <summary>
        /// Creates log file exporter
        /// </summary>
        protected override Exporter CreateExporter()
        {
            // OpenOutStream is called when the export starts, so the output file is opened from
            // BeginProcessing before any record arrives.
            return new ExporterToHtm(Full, OpenOutStream());
        }
	}
}
