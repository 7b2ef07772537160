/*
 * Removes server registrations from a configuration file. The targets are chosen either by name
 * and group wildcards or by ServerWrapper objects passed in. ProcessRecord gathers the targets
 * into a list, asks ShouldProcess for each one, unregisters those confirmed and then saves the
 * configuration.
 */
using System;
using System.Collections.Generic;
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
	[Cmdlet(VerbsCommon.Remove, "QLRSqlRegServer", SupportsShouldProcess = true, DefaultParameterSetName = "Name")]
	public class Remove_QLRSqlRegServerCommand : PSCmdlet
	{
		#region Members
		private string[] m_names;
		private string[] m_groups;
        /// <summary>
        /// Filled only in the InputObject parameter set, either from the pipeline or by argument.
        /// </summary>
        private ServerWrapper[] m_servers;

        private string m_configFile = "Default";
		#endregion

		#region Parameters
	    [Parameter(Mandatory = true, Position = 0, ParameterSetName = "Name", HelpMessage = "SQL Sqrver instance name")]
		[ValidateNotNullOrEmpty()]
		public string[] Name
		{
			get { return m_names; }
			set { m_names = value; }
		}

        [Parameter(Mandatory = false, ParameterSetName = "Name", HelpMessage = "SQL Server group name")]
		[ValidateNotNullOrEmpty()]
		public string[] Group
		{
			get { return m_groups; }
			set { m_groups = value; }
		}

        [Parameter(ParameterSetName = "InputObject", Mandatory = true, ValueFromPipeline = true, HelpMessage="Registered SQL Server object")]
		[ValidateNotNullOrEmpty()]
        public ServerWrapper[] InputObject
		{
			get { return m_servers; }
			set { m_servers = value; }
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
		protected override void ProcessRecord()
		{
			// The file name goes to ConfigWrapper as given, with null turned into an empty string.
			// Unlike the listing command, the "Default" marker is not replaced with a settings
			// value here.
			var config = new ConfigWrapper(m_configFile ?? string.Empty);

			List<ServerWrapper> servers = new List<ServerWrapper>();

			if (ParameterSetName == "Name")
			{
				// A server is kept when at least one Name pattern matches and, when Group is
				// given, at least one Group pattern matches, ignoring case. Matches are collected
				// first so that each can be confirmed separately below.
				config.EnumServers(delegate(Object data)
				{
					var server = (ServerWrapper)data;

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

					servers.Add(server);

					return true;
				});
			}
			else if (ParameterSetName == "InputObject")
			{
				servers.AddRange(m_servers);
			}
			else
				throw new Exception("Invalid parameter set.");

			foreach (var ws in servers)
			{
                // Each server gets its own ShouldProcess check, so -WhatIf or -Confirm can skip
                // some servers while others are still removed.
                if (ShouldProcess(string.Format("Remove registration of server '{0}' in group '{1}'", ws.Name, ws.Group), "Are you sure you want to perform this operation?", string.Format("Remove registration of server '{0}' in group '{1}'", ws.Name, ws.Group)))
				{
					config.UnregisterServer(ws);
				}
			}

			// Save runs once per record after the loop, even when no server matched or every
			// prompt was declined.
			config.Save();
		}
		#endregion
	}
}
