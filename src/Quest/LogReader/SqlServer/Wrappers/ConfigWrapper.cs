using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

using Quest.LogReader.SqlServer.PL;

namespace Quest.LogReader.SqlServer.Wrappers
{
    /// <summary>
    /// The configuration file: the registered servers, one XML element a server.
    /// </summary>
    public class ConfigWrapper
    {
        private string m_fileName;
        private List<ServerWrapper> m_servers = new List<ServerWrapper>();

        /// <summary>
        /// Loads the file; a missing file is an empty list. "Default" in any case, or a blank
        /// name, selects the application's own configuration file.
        /// </summary>
        public ConfigWrapper(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || fileName.Trim().ToLower() == "default")
                fileName = Settings.ConfigFileName;
            m_fileName = fileName;

            if (!File.Exists(m_fileName))
                return;

            foreach (XElement element in XDocument.Load(m_fileName).Root.Elements("Server"))
            {
                ConnectParams cp = new ConnectParams();
                cp.Server = (string)element.Attribute("Name");
                cp.NTAuth = (string)element.Attribute("Auth") == "Windows";
                cp.Login = (string)element.Attribute("Login") ?? string.Empty;
                cp.Password = (string)element.Attribute("Password") ?? string.Empty;
                m_servers.Add(new ServerWrapper(cp, (string)element.Attribute("Group")));
            }
        }

        /// <summary>
        /// Calls back once for each registered server until the callback returns false.
        /// </summary>
        public void EnumServers(EnumCallback callback)
        {
            foreach (ServerWrapper server in m_servers)
            {
                if (!callback(server))
                    break;
            }
        }

        /// <summary>
        /// Adds the server, replacing one of the same name in the same group.
        /// </summary>
        public void RegisterServer(ServerWrapper server)
        {
            UnregisterServer(server);
            m_servers.Add(server);
        }

        /// <summary>
        /// Removes the servers of the same name and group; the server may come from another
        /// ConfigWrapper.
        /// </summary>
        public void UnregisterServer(ServerWrapper server)
        {
            m_servers.RemoveAll(delegate(ServerWrapper s)
            {
                return string.Equals(s.Name, server.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.Group, server.Group, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Copies the sign-in details of the registered server named cp.Server (in any case) into
        /// cp; its server and database stay as they are.
        /// </summary>
        public void LoadConnectionInfo(ConnectParams cp)
        {
            ServerWrapper found = m_servers.Find(delegate(ServerWrapper s)
            {
                return string.Equals(s.Name, cp.Server, StringComparison.OrdinalIgnoreCase);
            });
            if (found == null)
                throw new Exception(string.Format("The server '{0}' is not registered.", cp.Server));

            cp.NTAuth = found.ConnectParams.NTAuth;
            cp.Login = found.ConnectParams.Login;
            cp.Password = found.ConnectParams.Password;
        }

        /// <summary>
        /// Writes the file, creating it and its folder when they do not exist.
        /// </summary>
        public void Save()
        {
            XElement root = new XElement("Servers");
            foreach (ServerWrapper server in m_servers)
            {
                ConnectParams cp = server.ConnectParams;
                root.Add(new XElement("Server",
                    new XAttribute("Name", server.Name),
                    new XAttribute("Group", server.Group),
                    new XAttribute("Auth", cp.NTAuth ? "Windows" : "SQL"),
                    new XAttribute("Login", cp.Login ?? string.Empty),
                    new XAttribute("Password", cp.Password ?? string.Empty)));
            }

            string folder = Path.GetDirectoryName(Path.GetFullPath(m_fileName));
            Directory.CreateDirectory(folder);
            new XDocument(root).Save(m_fileName);
        }
    }
}
