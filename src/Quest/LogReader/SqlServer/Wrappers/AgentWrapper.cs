using Quest.LogReader.SqlServer.UI.Wizards.RemoteInstallationWizard;

namespace Quest.LogReader.SqlServer.Wrappers
{
    /// <summary>
    /// The state of the Server Components on one server, as the installer left it.
    /// </summary>
    public class AgentWrapper
    {
        private string m_serverName;
        private bool m_installed;

        public AgentWrapper(InstallEngine engine)
        {
            m_serverName = engine.ServerName;
            m_installed = engine.Installed;
        }

        public string ServerName
        {
            get { return m_serverName; }
        }

        public bool Installed
        {
            get { return m_installed; }
        }
    }
}
