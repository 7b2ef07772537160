/*
 * Installs, uninstalls or repairs the server-side agent on one SQL Server instance and writes the
 * resulting AgentWrapper. The action depends on which of three switch parameter sets is used.
 * BeginProcessing settles the authentication mode and prompts for missing SQL login details.
 * ProcessRecord turns those fields into ConnectParams, builds an InstallEngine, checks its status
 * and runs the chosen action, passing the optional remote host credentials.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Host;
using Quest.LogReader.SqlServer.Resources;
using Quest.LogReader.SqlServer.PL;
using Quest.LogReader.SqlServer.Wrappers;
using Quest.LogReader.SqlServer.UI.Wizards;
using Quest.LogReader.SqlServer.UI.Wizards.RemoteInstallationWizard;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
	[Cmdlet(VerbsCommon.Set, "QLRSqlSrvAgent")]
	public class Set_QLRSqlSrvAgentCommand : PSCmdlet
	{
		#region Members
		private AuthMode m_authMode;
		private string m_configFile = "Default";

		private string m_serverName = string.Empty;
		private string m_userName;
		private string m_password;

		/// <summary>
		/// Optional credentials passed to the install action. When this is absent, an empty user
		/// name and an empty password are passed instead.
		/// </summary>
		private PSCredential m_credential;
		#endregion

		#region Parameters
        /// <summary>
        /// Each switch is mandatory at position 0 in its own parameter set, so the chosen set
        /// carries just one of Install, Uninstall or Repair. ServerName follows at position 1.
        /// </summary>
        [Parameter(ParameterSetName = "Install", Mandatory = true, Position = 0, HelpMessage="Install server components")]
		[ValidateNotNullOrEmpty()]
		public SwitchParameter Install
		{
			get { return m_install; }
			set { m_install = value; }
		}
		private bool m_install;

        [Parameter(ParameterSetName = "Uninstall", Mandatory = true, Position = 0, HelpMessage = "Uninstall server components")]
		[ValidateNotNullOrEmpty()]
		public SwitchParameter Uninstall
		{
			get { return m_uninstall; }
			set { m_uninstall = value; }
		}
		private bool m_uninstall;

        [Parameter(ParameterSetName = "Repair", Mandatory = true, Position = 0, HelpMessage = "Repair server components")]
		[ValidateNotNullOrEmpty()]
		public SwitchParameter Repair
		{
			get { return m_repair; }
			set { m_repair = value; }
		}
		private bool m_repair;

        [Parameter(Mandatory = true, Position = 1, HelpMessage = "MS SQL Server instance name")]
		[ValidateNotNullOrEmpty()]
		public string ServerName
		{
			get { return m_serverName; }
			set { m_serverName = value; }
		}

        [Parameter(Mandatory = false, Position = 2, HelpMessage = "Authentification mode (Windows, SQLServer, Predefined)")]
		[ValidateNotNullOrEmpty()]
		public AuthMode LoginMode
		{
			get { return m_authMode; }
			set { m_authMode = value; }
		}

        [Parameter(Mandatory = false, Position = 3, HelpMessage = "SQL Server login name.")]
		public string Login
		{
			get { return m_userName; }
			set { m_userName = value; }
		}

        [Parameter(Mandatory = false, Position = 4, HelpMessage = "Login password.")]
		public string Password
		{
			get { return m_password; }
		    set { m_password = value; }
		}

        [Parameter(Mandatory = false, HelpMessage = "Remote host credentials", ValueFromPipeline = true)]
		public PSCredential Credential
		{
			get { return m_credential; }
			set { m_credential = value; }
		}

        [Parameter(Mandatory = false, HelpMessage = "Configuration file name")]
		public string ConfigFile
		{
			get { return m_configFile; }
			set { m_configFile = value; }
		}
		#endregion

		#region Command processing
		protected override void BeginProcessing()
		{
			// PromptForChoice returns the picked index and defaults to 0 (Windows). Index 1 maps
			// to SQLServer, and any other index maps to Predefined.
			if (m_authMode == AuthMode.Prompt)
			{
				string capton = string.Format("Connect to {0}.", m_serverName);
				string message = "Type authentification mode to connect to the server:";
				ChoiceDescription win = new ChoiceDescription("&Windows");
				win.HelpMessage = "Windows authentification mode";
				ChoiceDescription sql = new ChoiceDescription("&SQLServer");
				sql.HelpMessage = "SQL Server authentification mode";
				ChoiceDescription cnf = new ChoiceDescription("&Predefined");
				cnf.HelpMessage = "Predefined connection parameters";

				Collection<ChoiceDescription> choices = new Collection<ChoiceDescription>(new ChoiceDescription[] { win, sql, cnf });
				int ret = Host.UI.PromptForChoice(capton, message, choices, 0);

				if (ret == 0)
					m_authMode = AuthMode.Windows;
				else if (ret == 1)
					m_authMode = AuthMode.SQLServer;
				else
					m_authMode = AuthMode.Predefined;
			}

			// A null or empty login prompts for both login and password. A given login with a null
			// password prompts only for the password. An empty-string password is kept without a
			// prompt.
			if (m_authMode == AuthMode.SQLServer)
			{
				if (m_userName == null || m_userName == string.Empty)
				{
					string capton = string.Format("Connect to {0}.", m_serverName);
					string message = "Type the username and password to connect to the server.";

					FieldDescription login = new FieldDescription("Login");
					login.HelpMessage = "The username to connect to the server";
					login.IsMandatory = true;
					login.Label = "Login";
					login.SetParameterType(typeof(string));

					FieldDescription passwd = new FieldDescription("Password");
					passwd.HelpMessage = "The password to connect to the server";
					passwd.IsMandatory = true;
					passwd.Label = "Password";
					passwd.SetParameterType(typeof(SecureString));


					Collection<FieldDescription> choices = new Collection<FieldDescription>(new FieldDescription[] { login, passwd });
					Dictionary<string, PSObject> results = Host.UI.Prompt(capton, message, choices);

					m_userName = results[login.Name].BaseObject.ToString();

					// The SecureString goes through an unmanaged BSTR to become the plain string
					// stored in m_password, and the BSTR is freed right after the copy.
					SecureString psw = (SecureString)results[passwd.Name].BaseObject;
					IntPtr bstrPassword = Marshal.SecureStringToBSTR(psw);
					m_password = Marshal.PtrToStringBSTR(bstrPassword);
					Marshal.FreeBSTR(bstrPassword);
				}
				else if (m_password == null)
				{
					string capton = string.Format("Connect to {0}.", m_serverName);
					string message = string.Format("Type the password for user {0}.", m_userName);

					FieldDescription passwd = new FieldDescription("Password");
					passwd.HelpMessage = "The password to connect to the server";
					passwd.IsMandatory = true;
					passwd.Label = "Password";
					passwd.SetParameterType(typeof(SecureString));


					Collection<FieldDescription> choices = new Collection<FieldDescription>(new FieldDescription[] { passwd });
					Dictionary<string, PSObject> results = Host.UI.Prompt(capton, message, choices);

					SecureString psw = (SecureString)results[passwd.Name].BaseObject;
					IntPtr bstrPassword = Marshal.SecureStringToBSTR(psw);
					m_password = Marshal.PtrToStringBSTR(bstrPassword);
					Marshal.FreeBSTR(bstrPassword);
				}
			}
			else if (m_authMode == AuthMode.Predefined)
				m_configFile = m_configFile ?? string.Empty;
		}

		protected override void ProcessRecord()
		{
			ConnectParams cp = new ConnectParams();
			cp.Server = m_serverName;

			// Predefined mode loads connection details from the configuration file, and Windows
			// mode only sets NTAuth. Every other mode sends the SQL login and password, with null
			// values replaced by empty strings.
			if (m_authMode == AuthMode.Predefined)
			{
				var cw = new ConfigWrapper(m_configFile);
				cw.LoadConnectionInfo(cp);
			}
			else if (m_authMode == AuthMode.Windows)
			{
				cp.NTAuth = true;
			}
			else
			{
				cp.NTAuth = false;
				cp.Login = m_userName ?? string.Empty;
				cp.Password = m_password ?? string.Empty;
			}

			var installer = new InstallEngine(cp);
			string username = string.Empty;
			string password = string.Empty;

			// The credential password is turned into a plain string through a BSTR that is freed
			// at once. Without a credential, both values stay empty.
			if (m_credential != null)
			{
				username = m_credential.UserName;
				SecureString psw = m_credential.Password;
				IntPtr bstrPassword = Marshal.SecureStringToBSTR(psw);
				password = Marshal.PtrToStringBSTR(bstrPassword);
				Marshal.FreeBSTR(bstrPassword);
			}

			// Status is checked on the same engine before any action runs.
			installer.CheckStatus();

			// Only the switch values are tested. A switch passed as false, such as
			// -Install:$false, matches no branch, so the exception is thrown after CheckStatus has
			// already run.
			if (m_install)
				installer.Install(username, password);
			else if (m_uninstall)
				installer.Uninstall(username, password);
			else if (m_repair)
				installer.Repair(username, password);
			else
				throw new Exception("Invalid parameter set");

			// The wrapper is built from the engine after the action and written once per processed
			// record.
			var info = new AgentWrapper(installer);
			WriteObject(info);
		}
		#endregion
	}
}
