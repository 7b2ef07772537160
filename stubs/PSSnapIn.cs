// Stand-in for the snap-in base class of Windows PowerShell 5.1, which PowerShell 7's
// System.Management.Automation no longer has. PowerShell 7 loads this assembly as a binary module
// with Import-Module and never looks at the snap-in class; this keeps LogReaderSS_SnapIn
// compiling as it was written.
namespace System.Management.Automation
{
    public abstract class PSSnapIn
    {
        public abstract string Name { get; }

        public abstract string Vendor { get; }

        public virtual string VendorResource
        {
            get { return null; }
        }

        public abstract string Description { get; }

        public virtual string DescriptionResource
        {
            get { return null; }
        }
    }
}
