/*
 * Lists registered SQL Server entries from a configuration file, optionally filtered by name and
 * group wildcards. BeginProcessing first settles which configuration file to open. ProcessRecord
 * then has a ConfigWrapper enumerate the servers, drops each ServerWrapper that fails a filter and
 * writes the rest to the pipeline.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security;
using Microsoft.Win32;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Host;
using Quest.LogReader.SqlServer.Resources;
using Quest.LogReader.SqlServer.PL;
using Quest.LogReader.SqlServer.Wrappers;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
    [Cmdlet(VerbsCommon.Get, "QLRSqlRegServer")]
    public class Get_QLRSqlRegServerCommand : Cmdlet
    {
        #region Members
        private string[] m_names;
        private string[] m_groups;

        /// <summary>
        /// The literal "Default" is a marker that BeginProcessing replaces with the configured
        /// default file name; any other value is used as the file name.
        /// </summary>
        private string m_configFile = "Default";
        #endregion

        #region Parameters
        [Parameter(Mandatory = false, Position = 0, HelpMessage = "SQL Sqrver instance name")]
        [ValidateNotNullOrEmpty()]
        public string[] Name
        {
            get { return m_names; }
            set { m_names = value; }
        }

        [Parameter(Mandatory = false, HelpMessage = "SQL Sqrver group name")]
        [ValidateNotNullOrEmpty()]
        public string[] Group
        {
            get { return m_groups; }
            set { m_groups = value; }
        }

        [Parameter(Mandatory = false, HelpMessage = "Configuration file name")]
        [ValidateNotNullOrEmpty()]
        public string ConfigFile
        {
            get { return m_configFile; }
            set { m_configFile = value; }
        }
        #endregion

        #region Command processing
        protected override void BeginProcessing()
        {
            // The value is trimmed and lower-cased before the test, so " DEFAULT ", "default" and
            // an all-blank value each select PL.Settings.ConfigFileName.
            if (m_configFile.Trim().ToLower() == "default" || m_configFile.Trim() == string.Empty)
                m_configFile = PL.Settings.ConfigFileName;
        }

        protected override void ProcessRecord()
        {
            ConfigWrapper config = new ConfigWrapper(m_configFile);

            config.EnumServers(delegate(Object data)
            {
                ServerWrapper server = (ServerWrapper)data;

                // The two filters combine with AND: a server must match at least one Name pattern
                // and at least one Group pattern, ignoring case. For example, with Name "SQL*" and
                // Group "Prod", server "sql01" in group "PROD" is written, but the same server in
                // group "Test" is skipped. A filter left null or empty lets every server through.
                if (m_names != null && m_names.Length > 0)
                {
                    bool match = false;

                    foreach (string name in m_names)
                    {
                        WildcardPattern pattern = new WildcardPattern(name, WildcardOptions.IgnoreCase);

                        if (pattern.IsMatch(server.Name))
                        {
                            match = true;
                            break;
                        }
                    }

                    // A skipped server returns true, the same value the callback returns after
                    // writing a match.
                    if (!match)
                        return true;
                }

                if (m_groups != null && m_groups.Length > 0)
                {
                    bool match = false;

                    foreach (string name in m_groups)
                    {
                        WildcardPattern pattern = new WildcardPattern(name, WildcardOptions.IgnoreCase);

                        if (pattern.IsMatch(server.Group))
                        {
                            match = true;
                            break;
                        }
                    }

                    if (!match)
                        return true;
                }

                // Matches are written one at a time as the enumeration reaches them, not collected
                // first.
                WriteObject(server);

                return true;
            });
        }
        #endregion
    }
}
