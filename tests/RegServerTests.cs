/*
 * Tests the add, get and remove cmdlets for servers registered in an XML config file. Get filters
 * by name and group with wildcards, and removal works by name and group or from the pipeline.
 * Without a config file the cmdlets fall back to a default file, and the Predefined login mode is
 * refused. Each test object uses servers.xml in its own new folder.
 */
using System;
using System.Linq;
using System.IO;
using Xunit;

namespace Quest.LogReader.SqlServer.Tests
{
    public class RegServerTests
    {
        private readonly string m_config = Path.Combine(Shell.NewFolder(), "servers.xml");

        private string[] Names(string script)
        {
            // A server added without a group renders as name/.
            return Shell.Run(script).Select(o => o.Properties["Name"].Value + "/" + o.Properties["Group"].Value).ToArray();
        }

        [Fact]
        public void AddThenGetFiltersByNameAndGroupWildcards()
        {
            Shell.Run($@"
                Add-QLRSqlRegServer -Name srv01 -LoginMode Windows -Group Prod -ConfigFile '{m_config}'
                Add-QLRSqlRegServer srv02 SQLServer sa secret -Group Test -ConfigFile '{m_config}'
                Add-QLRSqlRegServer -Name other -LoginMode Windows -Group Prod -ConfigFile '{m_config}'");

            Assert.Equal(new[] { "srv01/Prod", "srv02/Test", "other/Prod" }, Names($"Get-QLRSqlRegServer -ConfigFile '{m_config}'"));
            // SRV* matches srv01 and srv02, so name matching ignores case, and the results keep
            // the order in which servers were added.
            Assert.Equal(new[] { "srv01/Prod", "srv02/Test" }, Names($"Get-QLRSqlRegServer SRV* -ConfigFile '{m_config}'"));
            Assert.Equal(new[] { "srv01/Prod" }, Names($"Get-QLRSqlRegServer -Name srv* -Group p* -ConfigFile '{m_config}'"));
            string xml = File.ReadAllText(m_config);
            Assert.Contains("Login=\"sa\"", xml);
            Assert.Contains("Password=\"secret\"", xml);
        }

        [Fact]
        public void RemoveByNameAndGroupAndFromThePipeline()
        {
            Shell.Run($@"
                Add-QLRSqlRegServer a Windows -Group g1 -ConfigFile '{m_config}'
                Add-QLRSqlRegServer a Windows -Group g2 -ConfigFile '{m_config}'
                Add-QLRSqlRegServer b Windows -Group g1 -ConfigFile '{m_config}'
                Add-QLRSqlRegServer c Windows -Group g1 -ConfigFile '{m_config}'
                Remove-QLRSqlRegServer -Name A -Group g2 -ConfigFile '{m_config}'
                Get-QLRSqlRegServer b -ConfigFile '{m_config}' | Remove-QLRSqlRegServer -ConfigFile '{m_config}'");

            // Name A with group g2 removed only a's g2 entry, and piping b removed b.
            Assert.Equal(new[] { "a/g1", "c/g1" }, Names($"Get-QLRSqlRegServer -ConfigFile '{m_config}'"));
        }

        [Fact]
        public void WithoutConfigFileAllReachTheDefaultFile()
        {
            string appData = Path.Combine(Shell.NewFolder(), "not-yet-made");
            // Pointing XDG_CONFIG_HOME at a folder not yet made isolates the default file; the
            // finally block restores the variable.
            string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            try
            {
                // ' DEFAULT ' with spaces and default in lower case reach the same file as leaving
                // out -ConfigFile, and that file is created on first use.
                Shell.Run("Add-QLRSqlRegServer x Windows; Add-QLRSqlRegServer y Windows -ConfigFile ' DEFAULT '");
                Assert.Equal(new[] { "x/", "y/" }, Names("Get-QLRSqlRegServer"));
                Assert.Single(Directory.GetFiles(appData, "*", SearchOption.AllDirectories));

                Shell.Run("Remove-QLRSqlRegServer x");
                Assert.Equal(new[] { "y/" }, Names("Get-QLRSqlRegServer -ConfigFile default"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            }
        }

        [Fact]
        public void AddRefusesPredefinedLoginMode()
        {
            Assert.Contains("Invalid authentification mode",
                Shell.Error($"Add-QLRSqlRegServer x -LoginMode Predefined -ConfigFile '{m_config}'"));
            // The refused add must not create the config file.
            Assert.False(File.Exists(m_config));
        }
    }
}
