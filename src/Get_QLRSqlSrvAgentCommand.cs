/*
 * Reports the state of the server-side agent for one SQL Server instance. BeginProcessing settles
 * the authentication mode and, for SQL Server logins, asks the host for any missing login or
 * password. ProcessRecord then builds ConnectParams from those fields, lets an InstallEngine check
 * status and writes an AgentWrapper built from that engine. The parameter fields, which the
 * prompts may overwrite, are the state the two methods share, so the prompting must finish before
 * ProcessRecord reads them.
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
    [Cmdlet(VerbsCommon.Get, "QLRSqlSrvAgent")]
    public class Get_QLRSqlSrvAgentCommand : PSCmdlet
    {
        #region Members
        /// <summary>
        /// When set to Prompt, BeginProcessing replaces this with Windows, SQLServer or Predefined
        /// before ProcessRecord reads it.
        /// </summary>
        private AuthMode m_authMode;
        /// <summary>
        /// Read only in Predefined mode, where it goes to ConfigWrapper as given, including the
        /// literal "Default".
        /// </summary>
        private string m_configFile = "Default";

        private string m_serverName = string.Empty;
        private string m_userName;
        private string m_password;
        #endregion

        #region Parameters
        [Parameter(
            Mandatory = true,
            Position = 0,
            HelpMessage = "MS SQL Server instance name"
            )]
        [ValidateNotNullOrEmpty()]
        public string ServerName
        {
            get { return m_serverName; }
            set { m_serverName = value; }
        }

        [Parameter(
            Mandatory = false,
            Position = 1,
            HelpMessage = "Authentification mode (Windows, SQLServer, Predefined)"
            )]
        [ValidateNotNullOrEmpty()]
        public AuthMode LoginMode
        {
            get { return m_authMode; }
            set { m_authMode = value; }
        }

        [Parameter(
            Mandatory = false,
            Position = 2,
            HelpMessage = "SQL Server login name."
        )]
        public string Login
        {
            get { return m_userName; }
            set { m_userName = value; }
        }

        [Parameter(
            Mandatory = false,
            Position = 3,
            HelpMessage = "Login password."
        )]
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        [Parameter(
            Mandatory = false,
            HelpMessage = "Configuration file name"
        )]
        public string ConfigFile
        {
            get { return m_configFile; }
            set { m_configFile = value; }
        }
        #endregion

        #region Command processing
        protected override void BeginProcessing()
        {
            // PromptForChoice returns the index of the picked choice and defaults to 0, which maps
            // to Windows. Index 1 maps to SQLServer, and any other index, such as 2, maps to
            // Predefined.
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

            // Prompts only for what is missing. A null or empty login asks for both login and
            // password. A login that was given, with a null password, asks just for the password.
            // A password given as an empty string is kept, and no prompt is shown.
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

                    // Prompt results are keyed by each field's name, here "Login" and "Password".
                    m_userName = results[login.Name].BaseObject.ToString();

                    SecureString psw = (SecureString)results[passwd.Name].BaseObject;
                    // The SecureString is copied into an unmanaged BSTR and read back as a plain
                    // string for ConnectParams; the BSTR is freed right after that copy.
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

            // Predefined mode lets LoadConnectionInfo fill cp from the configuration file, and
            // Windows mode only sets NTAuth. Any other mode, which after BeginProcessing means
            // SQLServer, sends the login and password, with null values sent as empty strings.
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

            // CheckStatus is called on the engine before it is wrapped. This cmdlet runs no
            // install action; it writes one AgentWrapper per processed record.
            var installer = new InstallEngine(cp);
            installer.CheckStatus();

            var info = new AgentWrapper(installer);
            WriteObject(info);
        }
        #endregion
    }
}
