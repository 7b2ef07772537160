// Stand-in for the remote installer of the Server Components, which commands the SQL Server's
// host machine and can't be had here. The components count as installed on a stand-in instance
// (see SqlServerInstance.cs) exactly when the file "agent" exists in its folder. The remote-host
// user name and password are taken and not used; sign-in details are not checked.
using System;
using System.IO;

using Quest.LogReader.SqlServer.PL;

namespace Quest.LogReader.SqlServer.UI.Wizards.RemoteInstallationWizard
{
    public class InstallEngine
    {
        private ConnectParams m_connectParams;
        private bool m_installed;

        public InstallEngine(ConnectParams connectParams)
        {
            m_connectParams = connectParams;
        }

        public string ServerName
        {
            get { return m_connectParams.Server; }
        }

        /// <summary>
        /// Whether the components were installed when last checked or changed.
        /// </summary>
        public bool Installed
        {
            get { return m_installed; }
        }

        public void CheckStatus()
        {
            m_installed = File.Exists(AgentFile());
        }

        public void Install(string user, string password)
        {
            CheckStatus();
            if (m_installed)
                throw new Exception(string.Format("The Server Components are already installed on server '{0}'.", ServerName));
            WriteAgent();
        }

        public void Uninstall(string user, string password)
        {
            CheckInstalled();
            File.Delete(AgentFile());
            m_installed = false;
        }

        public void Repair(string user, string password)
        {
            CheckInstalled();
            WriteAgent();
        }

        private void CheckInstalled()
        {
            CheckStatus();
            if (!m_installed)
                throw new Exception(string.Format("The Server Components are not installed on server '{0}'.", ServerName));
        }

        private void WriteAgent()
        {
            File.WriteAllText(AgentFile(), "Server Components " + DateTime.Now.ToString("s"));
            m_installed = true;
        }

        private string AgentFile()
        {
            return Path.Combine(Stubs.SqlServerInstance.Folder(m_connectParams.Server), "agent");
        }
    }
}
