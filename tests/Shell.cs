using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Quest.LogReader.SqlServer.Tests
{
    /// <summary>
    /// Runs PowerShell script as a user types it, in a runspace that has imported the built module.
    /// </summary>
    internal static class Shell
    {
        /// <summary>
        /// The stand-in SQL Server's root folder, one for the whole test run.
        /// </summary>
        public static readonly string SqlServerDir = NewFolder();

        static Shell()
        {
            Environment.SetEnvironmentVariable("QLR_SQLSERVER_DIR", SqlServerDir);
        }

        /// <summary>
        /// Runs the script with $ErrorActionPreference 'Stop', so a cmdlet's error throws.
        /// </summary>
        public static Collection<PSObject> Run(string script)
        {
            using (Runspace runspace = RunspaceFactory.CreateRunspace(State()))
            using (PowerShell ps = PowerShell.Create())
            {
                runspace.Open();
                ps.Runspace = runspace;
                return ps.AddScript("$ErrorActionPreference = 'Stop'\n" + script).Invoke();
            }
        }

        /// <summary>
        /// Starts the script, stops it as Ctrl+C does once the condition holds, and tells whether it
        /// then ended within 30 seconds.
        /// </summary>
        public static bool Stop(string script, Func<bool> condition)
        {
            PowerShell ps = PowerShell.Create(State());
            ps.AddScript(script).BeginInvoke();
            SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(30));
            bool stopped = Task.Run(ps.Stop).Wait(TimeSpan.FromSeconds(30));
            // A pipeline that hangs is left as it is: disposing it would hang too.
            if (stopped)
                ps.Dispose();
            return stopped;
        }

        private static InitialSessionState State()
        {
            InitialSessionState state = InitialSessionState.CreateDefault2();
            // The SDK ships no module manifests for Linux: Set-Location and its kin come from their dll.
            state.ImportPSModule(Path.Combine(AppContext.BaseDirectory, "Microsoft.PowerShell.Commands.Management.dll"),
                Path.Combine(AppContext.BaseDirectory, "Quest.LogReader.SqlServer.dll"));
            return state;
        }

        /// <summary>
        /// The message of the error that the script ends in.
        /// </summary>
        public static string Error(string script)
        {
            return Assert.ThrowsAny<RuntimeException>(() => Run(script)).Message;
        }

        /// <summary>
        /// Makes a stand-in SQL Server instance and returns its server name.
        /// </summary>
        public static string NewInstance()
        {
            string name = "SRV" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(Path.Combine(SqlServerDir, name));
            return name;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "qlr-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
