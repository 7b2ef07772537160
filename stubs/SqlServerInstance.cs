// Stand-in for a SQL Server instance, which can't be had here: an instance is a folder named as
// the server, under the folder that QLR_SQLSERVER_DIR names (else "sqlserver" in the temp folder).
// Its files are described in the stand-ins that use them.
using System;
using System.IO;

namespace Stubs
{
    internal static class SqlServerInstance
    {
        /// <summary>
        /// The instance's folder; connecting to a server without one fails as SQL Server does.
        /// </summary>
        public static string Folder(string serverName)
        {
            string root = Environment.GetEnvironmentVariable("QLR_SQLSERVER_DIR");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "sqlserver");
            string folder = Path.Combine(root, serverName);
            if (!Directory.Exists(folder))
                throw new Exception(string.Format("Cannot connect to server '{0}'.", serverName));
            return folder;
        }
    }
}
