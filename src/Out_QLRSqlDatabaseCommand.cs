/*
 * Exports piped records into a table of a SQL Server database. BeginProcessing settles the
 * authentication mode, prompting for Windows, SQL Server or predefined parameters when none was
 * given, and prompts for any missing SQL Server credentials. It then fills m_connect, loading it
 * from the configuration file in ConfigFile mode, and only at the end calls base.BeginProcessing.
 * That base call invokes CreateExporter, which reads m_connect and m_tableName, so both must be
 * complete by then.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;

using Quest.LogReader.SqlServer.PL;
using Quest.LogReader.SqlServer.PL.Export;
using Quest.LogReader.SqlServer.Wrappers;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
	[Cmdlet(VerbsData.Out, "QLRSqlDatabase")]
	public class Out_QLRSqlDatabaseCommand : Out_QLRSqlCommand
	{
		private AuthMode m_authMode;
		private string	m_userName;
		private string	m_password;
		/// <summary>
		/// Passed to ConfigWrapper as it stands; this class does not map "Default" to another name.
		/// </summary>
		private string m_configFile = "Default";
		private string m_serverName = string.Empty;
		private string	m_databaseName = string.Empty;
		private string	m_tableName = string.Empty;
		
		/// <summary>
		/// BeginProcessing replaces this with a fresh instance, and CreateExporter reads it when
		/// the export starts.
		/// </summary>
		private ConnectParams m_connect = new ConnectParams();

		public Out_QLRSqlDatabaseCommand()
			: base()
		{
		}

		#region Cmdlet Parameters

		/// <summary>
		/// Instance name
		/// </summary>
		[Parameter(Position = 0, HelpMessage = "MS SQL Server instance name", Mandatory = true),ValidateNotNullOrEmpty]
		public string	ServerName
		{
			get { return m_serverName; }
			set { m_serverName = value;  }
		}

		[Parameter(Position = 1, HelpMessage = "Database name", Mandatory = true), ValidateNotNullOrEmpty]
		public string	DatabaseName
		{
			get { return m_databaseName; }
			set { m_databaseName = value;  }
		}

		[Parameter(Position = 2, HelpMessage = "Table name", Mandatory = true), ValidateNotNullOrEmpty]
		public string	TableName
		{
			get { return m_tableName; }
			set { m_tableName = value;  }
		}

		/// <summary>
		/// Authentification mode (Windows, SQLServer, Predefined)
		/// </summary>
		[Parameter(Position = 3, HelpMessage = "Authentification mode (Windows, SQLServer, Predefined)", Mandatory = false),ValidateNotNullOrEmpty]
		public AuthMode LoginMode
		{
			get { return m_authMode; }
			set { m_authMode = value; }
		}

		/// <summary>
		/// User name
		/// </summary>
		[Parameter(Position = 4, HelpMessage = "SQL Server login name.", Mandatory = false)]
		public string Login
		{
			get { return m_userName; }
			set { m_userName = value; }
		}

		/// <summary>
		/// Password
		/// </summary>
		[Parameter(Position = 5, HelpMessage = "Login password.", Mandatory = false)]
		public string Password
		{
			get { return m_password; }
			set { m_password = value; }
		}

		/// <summary>
		/// Configuration file name
		/// </summary>
		[Parameter(HelpMessage = "Configuration file name", Mandatory = false)]
		public string	ConfigFile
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
			// request auth mode
			if (m_authMode == AuthMode.None)
			{
                string title = string.Format("Connect to {0}.", m_serverName);
                string question = "Type authentification mode to connect to the server:";

                ChoiceDescription cdWindows = new ChoiceDescription("&Windows");
                cdWindows.HelpMessage = "Windows authentification mode";

                ChoiceDescription cdSQLServer = new ChoiceDescription("&SQLServer");
                cdSQLServer.HelpMessage = "SQL Server authentification mode";

                ChoiceDescription cdPredefined = new ChoiceDescription("&Predefined");
                cdPredefined.HelpMessage = "Predefined connection parameters";

                Collection<ChoiceDescription> choises = new Collection<ChoiceDescription>(new ChoiceDescription[] { cdWindows, cdSQLServer, cdPredefined });
                // Index 0 (Windows) is the default answer.
                int choise = Host.UI.PromptForChoice(title, question, choises, 0);

                // For example, 0 gives NTAuth, 1 gives SQLAuth, and 2 or any other index gives
                // ConfigFile, so the predefined parameters are used.
                switch (choise)
                {
                    case 0: m_authMode = AuthMode.NTAuth; break;
                    case 1: m_authMode = AuthMode.SQLAuth; break;
                    default: m_authMode = AuthMode.ConfigFile; break;
                }
			}

            // request user name and password
            if (m_authMode == AuthMode.SQLAuth)
            {
                // The rules match the registration command: with no login, both login and password
                // are prompted; with a login and a null password, only the password; an
                // empty-string password is kept as given.
                if (m_userName == null || m_userName == string.Empty)
                {
                    string title = string.Format("Connect to {0}.", m_serverName);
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

                    m_userName = res[descLogin.Name].BaseObject.ToString();

                    System.Security.SecureString passw = (System.Security.SecureString)res[descPassword.Name].BaseObject;
                    // The SecureString is copied into a BSTR, read as a managed string, and the
                    // BSTR is freed immediately afterwards.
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
            else if (m_authMode == AuthMode.ConfigFile)
                m_configFile = m_configFile == null ? string.Empty : m_configFile;

            // A new ConnectParams is built on each run so no value from an earlier run is left in
            // it.
            m_connect = new ConnectParams();
            m_connect.Server = m_serverName;

            // In ConfigFile mode only Server is set here; the remaining connection details are
            // supplied by LoadConnectionInfo from the named configuration.
            if (m_authMode == AuthMode.ConfigFile)
            {
                ConfigWrapper config = new ConfigWrapper(m_configFile);
                config.LoadConnectionInfo(m_connect);
            }
            else if (m_authMode == AuthMode.NTAuth)
                m_connect.NTAuth = true;
            else
            {
                m_connect.NTAuth = false;
                m_connect.Login = m_userName == null ? string.Empty : m_userName;
                m_connect.Password = m_password == null ? string.Empty : m_password;
            }
            // Database is assigned after every branch, so m_connect ends up carrying the
            // DatabaseName parameter whatever the branch above wrote earlier.
            m_connect.Database = m_databaseName;  
            // This must come last, because the base method calls CreateExporter, which reads the
            // completed m_connect.
            base.BeginProcessing();
		}

        /// <summary>
        /// Creates log file exporter
        /// </summary>
        protected override Exporter CreateExporter()
        {
            // Full comes from the base class switch; the table name is passed as given, after
            // ValidateNotNullOrEmpty has checked it.
            return new ExporterToDB(Full, m_connect, m_tableName);
        }
    }
}
