/*
 * Registers a PowerShell snap-in that identifies the log reader cmdlet assembly by fixed name,
 * vendor and description strings. The RunInstaller attribute lets installer-based registration
 * discover the class, so the snap-in can then be loaded with Add-PSSnapin.
 */
using System.ComponentModel;
using System.Management.Automation;
using Quest.LogReader.SqlServer.PSSnapIn.Commands;

namespace Quest.LogReader.SqlServer.PSSnapIn
{
    [RunInstaller(true)]
    public class LogReaderSS_SnapIn : System.Management.Automation.PSSnapIn
    {
        #region Constructors

        public LogReaderSS_SnapIn() : base() 
        { 
        }

        #endregion

        #region Public Properties

        public override string Name
        {
            get
            {
                return "Quest.LogReader.SqlServer";
            }
        }

        public override string Vendor
        {
            get
            {
                return "Quest Software";
            }
        }

        /// <summary>
        /// Each resource variant pairs a resource base name with fallback text, separated by a
        /// comma, which is the form PowerShell reads for localized snap-in strings.
        /// </summary>
        public override string VendorResource
        {
            get
            {
                return "Quest.LogReader.SqlServer,Quest Software";
            }
        }

        public override string Description
        {
            get
            {
                return "This is a PowerShell snap-in that includes Log Reader for SQL Server.";
            }
        }

        public override string DescriptionResource
        {
            get
            {
                return "Quest.LogReader.SqlServer,This is a PowerShell snap-in that includes Log Reader for SQL Server.";
            }
        }

        #endregion
    }
}
