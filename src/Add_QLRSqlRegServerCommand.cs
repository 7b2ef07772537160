/*
 * Registers a SQL Server instance, with its connection details and group name, in a configuration
 * file from PowerShell. BeginProcessing settles every input first: it maps the "Default" config
 * file name to Settings.ConfigFileName and asks the host for an authentication mode when none was
 * given. It rejects an explicit ConfigFile mode with an exception, and for SQL Server
 * authentication it prompts for whatever login or password is missing. ProcessRecord then reads
 * those fields, builds connection parameters, registers the server in the loaded configuration and
 * saves it, so it depends on BeginProcessing having run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;

using Quest.LogReader.SqlServer.PL;
using Quest.LogReader.SqlServer.Wrappers;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
    [Cmdlet(VerbsCommon.Add, "QLRSqlRegServer")]
    public class Add_QLRSqlRegServerCommand : PSCmdlet
    {
		private AuthMode m_authMode;
		private string	m_userName;
		private string	m_password;
		/// <summary>
		/// "Default" is a marker rather than a real path; BeginProcessing replaces it with
		/// Settings.ConfigFileName before ProcessRecord opens the configuration.
		/// </summary>
		private string m_configFile = "Default";
		private string m_serverName = string.Empty;
		private string m_group = string.Empty;

		public Add_QLRSqlRegServerCommand()
			: base()
		{
		}

		#region Cmdlet Parameters

		/// <summary>
		/// Instance name
		/// </summary>
		[Parameter(Position = 0, HelpMessage = "SQL Sqrver instance name", Mandatory = true),ValidateNotNullOrEmpty]
		public string Name
		{
			get { return m_serverName; }
			set { m_serverName = value;  }
		}

		/// <summary>
		/// Authentification mode (Windows, SQLServer)
		/// </summary>
		[Parameter(Position = 1, HelpMessage = "Authentification mode (Windows, SQLServer)", Mandatory = false)]
		public AuthMode LoginMode
		{
			get { return m_authMode; }
			set { m_authMode = value; }
		}

		/// <summary>
		/// User name
		/// </summary>
		[Parameter(Position = 2, HelpMessage = "SQL Server login name.", Mandatory = false)]
		public string Login
		{
			get { return m_userName; }
			set { m_userName = value; }
		}

		/// <summary>
		/// Password
		/// </summary>
		[Parameter(Position = 3, HelpMessage = "Login password.", Mandatory = false)]
		public string Password
		{
			get { return m_password; }
			set { m_password = value; }
		}

		/// <summary>
		/// Group name
		/// </summary>
		[Parameter(HelpMessage = "SQL Server group name", Mandatory = false)]
		public string	Group
		{
			get { return m_group; }
			set { m_group = value; }
		}

		/// <summary>
		/// Configuration file name
		/// </summary>
		[Parameter(HelpMessage = "Configuration file name", Mandatory = false),ValidateNotNullOrEmpty]
		public string ConfigFile
		{
			get { return m_configFile; }
			set { m_configFile = value; }
		}

        #endregion


		/// <summary>
		/// Pipeline begin
		/// </summary>
		protected override void BeginProcessing()
		{
			// The test trims and ignores case, so " DEFAULT " also maps to
			// Settings.ConfigFileName; a whitespace-only value gets past ValidateNotNullOrEmpty
			// but is caught here by the Trim check.
			if (m_configFile.Trim().ToLower() == "default" || m_configFile.Trim() == string.Empty)
			{
				m_configFile = Settings.ConfigFileName;
			}
			
			// request auth mode
            if (m_authMode == AuthMode.None)
            {
                // The host is asked only when LoginMode was left at AuthMode.None, so a mode given
                // on the command line never triggers a prompt.
                string title = string.Format("Register server {0}.", m_serverName);
                string question = "Type authentification mode to connect to the server:";

                ChoiceDescription cdWindows = new ChoiceDescription("&Windows");
                cdWindows.HelpMessage = "Windows authentification mode";

                ChoiceDescription cdSQLServer = new ChoiceDescription("&SQLServer");
                cdSQLServer.HelpMessage = "SQL Server authentification mode";

                Collection<ChoiceDescription> choises = new Collection<ChoiceDescription>(new ChoiceDescription[] { cdWindows, cdSQLServer });
                // Index 0 (Windows) is the default answer; 0 selects NTAuth and any other index
                // selects SQLAuth, because only two choices are offered.
                int choise = Host.UI.PromptForChoice(title, question, choises, 0);
                if (choise == 0)
                    m_authMode = AuthMode.NTAuth;
                else
                    m_authMode = AuthMode.SQLAuth;
            }
            else if (m_authMode == AuthMode.ConfigFile)
                throw new Exception("Invalid authentification mode");

            // request user name and password
            if (m_authMode == AuthMode.SQLAuth)
            {
                // With no login, both login and password are requested; with a login but a null
                // password, only the password is requested. An empty-string password is not null,
                // so it is kept without a prompt.
                if (m_userName == null || m_userName == string.Empty)
                {
                    string title = string.Format("Register server {0}.", m_serverName);
                    string question = "Type the username and password to connect to the server.";

                    FieldDescription descLogin = new FieldDescription("Login");
                    descLogin.HelpMessage = "The username to connect to the server";
                    descLogin.IsMandatory = true;
                    descLogin.Label = "Login";
                    descLogin.SetParameterType(typeof(string));

                    FieldDescription descPassword = new FieldDescription("Password");
                    descPassword.HelpMessage = "The password to connect to the server";
                    descPassword.IsMandatory = true;
                    descPassword.Label = "Password";
                    descPassword.SetParameterType(typeof(System.Security.SecureString));

                    Collection<FieldDescription> fields = new Collection<FieldDescription>(new FieldDescription[] { descLogin, descPassword });
                    Dictionary<string, PSObject> res = Host.UI.Prompt(title, question, fields);

                    // The prompt result is keyed by each field's Name, here "Login" and
                    // "Password".
                    m_userName = res[descLogin.Name].BaseObject.ToString();

                    System.Security.SecureString passw = (System.Security.SecureString)res[descPassword.Name].BaseObject;
                    // The SecureString is copied into an unmanaged BSTR, read back as a managed
                    // string, and the BSTR is freed right after the copy.
                    IntPtr bstr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(passw);
                    m_password = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(bstr);
                    System.Runtime.InteropServices.Marshal.FreeBSTR(bstr);
                }
                else if (m_password == null)
                {
                    string title = string.Format("Connect to {0}.", m_serverName);
                    string question = string.Format("Type the password for user {0}.", m_userName);

                    FieldDescription descPassword = new FieldDescription("Password");
                    descPassword.HelpMessage = "The password to connect to the server";
                    descPassword.IsMandatory = true;
                    descPassword.Label = "Password";
                    descPassword.SetParameterType(typeof(System.Security.SecureString));

                    Collection<FieldDescription> fields = new Collection<FieldDescription>(new FieldDescription[] { descPassword });
                    Dictionary<string, PSObject> res = Host.UI.Prompt(title, question, fields);

                    System.Security.SecureString passw = (System.Security.SecureString)res[descPassword.Name].BaseObject;
                    IntPtr bstr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(passw);
                    m_password = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(bstr);
                    System.Runtime.InteropServices.Marshal.FreeBSTR(bstr);
                }
            }
		}

		/// <summary>
		/// Pipeline processing
		/// </summary>
		protected override void ProcessRecord()
		{
			// m_configFile already holds the resolved path here, because BeginProcessing replaced
			// "Default" or a blank name.
			ConfigWrapper	config = new ConfigWrapper(m_configFile);
			
			ConnectParams	connPrms = new ConnectParams();
			connPrms.Server = m_serverName;
            // Only NTAuth uses Windows authentication; any other mode that reaches this point
            // (SQLAuth) sends a login and password, with null values sent as empty strings.
            if (m_authMode == AuthMode.NTAuth)
                connPrms.NTAuth = true;
            else
            {
                connPrms.NTAuth = false;
                connPrms.Login = m_userName == null ? string.Empty : m_userName;
                connPrms.Password = m_password == null ? string.Empty : m_password;
            }
			
			ServerWrapper	server = new ServerWrapper(connPrms, m_group);

			// The server is added to the loaded configuration before Save is called, so the
			// registration is part of what gets saved.
			config.RegisterServer(server);
			config.Save();
		}
	}
}
