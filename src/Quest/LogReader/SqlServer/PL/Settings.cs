using System;
using System.IO;

using Quest.LogReader.SqlServer.Resources;

namespace Quest.LogReader.SqlServer.PL
{
    /// <summary>
    /// Application-wide settings and the project's resource strings.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// The default configuration file, under the user's application-data folder, which need
        /// not exist yet. It is read on each call, so it follows that folder.
        /// </summary>
        public static string ConfigFileName
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolderOption.DoNotVerify);
                return Path.Combine(appData, "Quest.LogReader.SqlServer", "Servers.xml");
            }
        }

        /// <summary>
        /// A resource string formatted with the given arguments.
        /// </summary>
        public static string GetString(string name, params object[] args)
        {
            return string.Format(Strings.ResourceManager.GetString(name), args);
        }
    }
}
