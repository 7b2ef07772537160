/*
 * Tests getting, installing, uninstalling and repairing the server agent on a new instance per
 * test object. The logins covered are Windows, SQL and registered Predefined. The tests also check
 * the errors for missing components, unregistered servers and unreachable servers.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Quest.LogReader.SqlServer.Tests
{
    public class SrvAgentTests
    {
        private readonly string m_server = Shell.NewInstance();

        private bool Installed(string script)
        {
            // Each call must return exactly one object whose Installed property is a bool.
            return (bool)Shell.Run(script).Single().Properties["Installed"].Value;
        }

        [Fact]
        public void InstallThenGetShowsInstalledAndUninstallRemovesIt()
        {
            Assert.False(Installed($"Get-QLRSqlSrvAgent {m_server} -LoginMode Windows"));
            Assert.True(Installed($"Set-QLRSqlSrvAgent -Install -ServerName {m_server} -LoginMode Windows"));
            Assert.True(Installed($"Get-QLRSqlSrvAgent {m_server} SQLServer sa secret"));
            // Install leaves an agent file in the instance folder.
            Assert.True(File.Exists(Path.Combine(Shell.SqlServerDir, m_server, "agent")));

            Assert.False(Installed($"Set-QLRSqlSrvAgent -Uninstall {m_server} Windows"));
            Assert.False(Installed($"Get-QLRSqlSrvAgent {m_server} Windows"));
        }

        [Fact]
        public void RepairWithoutTheComponentsIsAnError()
        {
            Assert.Contains("not installed",
                Shell.Error($"Set-QLRSqlSrvAgent -Repair {m_server} -LoginMode Windows"));
        }

        [Fact]
        public void PredefinedTakesARegisteredServerOnly()
        {
            string config = Path.Combine(Shell.NewFolder(), "servers.xml");
            // The server is registered in lower case yet found under its own name, so Predefined
            // lookup ignores case; an unregistered instance is refused.
            Shell.Run($"Add-QLRSqlRegServer {m_server.ToLower()} SQLServer sa secret -ConfigFile '{config}'");

            Assert.True(Installed($"Set-QLRSqlSrvAgent -Install {m_server} Predefined -ConfigFile '{config}'"));
            string other = Shell.NewInstance();
            Assert.Contains($"'{other}' is not registered",
                Shell.Error($"Get-QLRSqlSrvAgent {other} -LoginMode Predefined -ConfigFile '{config}'"));
        }

        [Fact]
        public void AServerWithNoInstanceCannotBeReached()
        {
            Assert.Contains("Cannot connect to server 'NOSUCHSRV'.",
                Shell.Error("Get-QLRSqlSrvAgent NOSUCHSRV -LoginMode Windows"));
        }
    }
}
