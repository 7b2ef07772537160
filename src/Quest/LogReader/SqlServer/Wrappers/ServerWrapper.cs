using Quest.LogReader.SqlServer.PL;

namespace Quest.LogReader.SqlServer.Wrappers
{
    /// <summary>
    /// A server registered in the configuration file.
    /// </summary>
    public class ServerWrapper
    {
        private ConnectParams m_connectParams;
        private string m_group;

        public ServerWrapper(ConnectParams connectParams, string group)
        {
            m_connectParams = connectParams;
            m_group = group ?? string.Empty;
        }

        public string Name
        {
            get { return m_connectParams.Server; }
        }

        public string Group
        {
            get { return m_group; }
        }

        /// <summary>
        /// The sign-in details saved with the server.
        /// </summary>
        internal ConnectParams ConnectParams
        {
            get { return m_connectParams; }
        }
    }
}
