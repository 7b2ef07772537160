/*
 * Adds PowerShell cmdlets that open a SQL Server change log and query it. New-QLRSqlReader picks
 * one of three mutually exclusive sources: a live server, detached database files or backup files.
 * BeginProcessing gathers any missing credentials by prompting. ProcessRecord then builds a
 * LogReaderSQL, runs the mode-specific load and emits it wrapped in a LogReaderSSWrapper. During
 * that load the cmdlet passes itself as the callback handler, so the loader's confirmations,
 * password requests, cancel checks and progress reports come back to the PowerShell host. The
 * three Get-QLRSql* cmdlets take that wrapper and stream its transactions, change records or
 * commands between two dates.
 */
using System;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Security;
using System.IO;
using System.Data;
using System.Security.Principal;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Quest.DatabaseReader.SqlServer.PL;
using Quest.LogReader.SqlServer.PL;
using Quest.LogReader.SqlServer.Wrappers;

namespace Quest.LogReader.SqlServer.PSSnapIn.Commands
{
    // See Visual Studio 2005 SDK, Visual Studio Extensibility->
    //	Windows PowerShell Extensibility->Windows PowerShell Samples
    //	for more information.
    public abstract class New_QLRSqlCommand : PSCmdlet, ICallbackHandler, IProgressHandler
    {
        //
        // Class constructor.
        //
        public New_QLRSqlCommand()
        {
        }

        //
        // Get full pathes for all files matching "paths" parameter.
        //
        protected string[] GetPath(string[] paths)
        {
            // Wildcards in each pattern are expanded by the PowerShell provider, and relative
            // paths are resolved against the current location. Only results that exist as files
            // are kept, so directories matched by a pattern are dropped. The paths array must not
            // be null, because it is enumerated directly.
            List<string> result = new List<string>();
            ProviderInfo provider;
            Collection<string> resolvedPaths;
            foreach (string pathPattern in paths)
            {
                resolvedPaths = GetResolvedProviderPathFromPSPath(pathPattern, out provider);
                foreach (string filePath in resolvedPaths)
                {
                    if (File.Exists(filePath))
                    {
                        // The duplicate check ignores case, so two patterns naming the same file
                        // in different case yield one entry; each path is returned as resolved.
                        if (!result.Exists(p => String.Equals(p, filePath, StringComparison.OrdinalIgnoreCase)))
                            result.Add(filePath);
                    }
                }
            }
            // Entries keep the order in which they were first found across the patterns.
            return result.ToArray();
        }

        //
        // Title of the load progress indicator
        //
        protected abstract string LoadProgressTitle { get; }

        //
        // Overridden call to load change log source
        //
        protected abstract void LoadReader(LogReaderSQL reader, ICallbackHandler callback);

        //
        // Load change log
        //
		protected override void ProcessRecord()
		{
            // A fresh reader is created for every record processed, so nothing loaded earlier
            // carries over.
            LogReaderSQL reader = new LogReaderSQL();
            // The progress record exists only while LoadReader runs. StartStep, ProgressStep and
            // FinishStep all dereference it.
            m_progress = new ProgressRecord(0, LoadProgressTitle, "Starting.");
            m_progress.CurrentOperation = "Prepare to load";
            // The flag is reset before each load. StopProcessing may have set it during an earlier
            // record, and the loader reads it through IsCanceled.
            m_canceled = false;
            try
            {
                LoadReader(reader, this);
            }
            finally
            {
                // The record is dropped even when the load throws, so the next load starts with a
                // new record.
                m_progress = null;
            }
            // A canceled load that returns normally writes no wrapper to the pipeline, only the
            // verbose note.
            if (m_canceled)
            {
                WriteVerbose("Operation canceled by user.");
                return;
            }
            // The wrapper is written before the verbose summary, so downstream commands receive it
            // even if the summary is never shown.
            WriteObject(new LogReaderSSWrapper(reader));
			WriteVerbose("First LSN:  " + reader.Records.FirstKey.ToString());
            WriteVerbose("Last LSN:   " + reader.Records.LastKey.ToString());
            WriteVerbose("First Date: " + reader.Records.FirstDate.ToString("g"));
            WriteVerbose("Last Date:  " + reader.Records.LastDate.ToString("g"));
            WriteVerbose("Records detected: " + reader.Records.Count.ToString());
            WriteVerbose("DML/DDL detected: " + reader.Commands.Count.ToString());
		}

        //
        // Cancel loading operation
        //
        protected override void StopProcessing()
        {
            // PowerShell calls this from outside the pipeline thread when the user stops the
            // command. It only sets the flag, and stopping the load depends on the loader polling
            // IsCanceled.
            m_canceled = true;
        }

        //
        // Cmdlet parameters
        //

        [Parameter(
            HelpMessage = "Forces 'Yes' answer to all confirmations",
            Mandatory = false)]
        [Alias("f")]
		public SwitchParameter Force
		{
			get { return m_force; }
			set { m_force = value; }
		}
		private bool m_force;

        /// <summary>
        /// This parameter is read only by QueryPassword. When it is set, every encrypted backup set
        /// gets this one password and no prompt appears.
        /// </summary>
        [Parameter(
            HelpMessage = "Password for encrypted LiteSpeed backups",
            Mandatory = false)]
        public string LsBackupPassword
        {
            get { return m_lsBackupPassword; }
            set { m_lsBackupPassword = value ;}
        }
        private string m_lsBackupPassword;

        //
        // Callback methods of interfaces ICallbackHandler and IProgressHandler
        //
        public bool QueryContinue(string type, bool repeat, string message)
        {
            // With -Force this returns true without asking. Otherwise the host shows the loader's
            // message and returns the user's answer. The type and repeat arguments are not used.
            if (Force || ShouldContinue("Would you like to continue?", message))
                return true;
            return false;
        }

        public bool QueryPassword(object target, out string password)
        {
            // A supplied -LsBackupPassword wins, and no prompt is shown in that case.
            if (!String.IsNullOrEmpty(LsBackupPassword))
            {
                password = LsBackupPassword;
                return true;
            }
            System.Management.Automation.Host.FieldDescription passwordField;
            Dictionary<string, PSObject> inputResults;
            SecureString securePwd;
            IntPtr pwd;
            // The caption uses only the file-name part of target's text. For example, a target
            // that prints as a full path to x.bak shows just x.bak.
            string caption = String.Format(
                "The backup set '{0}' is encrypted.", Path.GetFileName(target.ToString()));
            string description = "Type the owner password to decrypt the backup set.";
            passwordField = new System.Management.Automation.Host.FieldDescription(
                "Password");
            passwordField.HelpMessage = "The owner password to decrypt the backup set";
            passwordField.IsMandatory = true;
            passwordField.Label = "Password";
            passwordField.SetParameterType(typeof(SecureString));
            // The host prompt returns values keyed by field name, which is why the lookup below
            // uses passwordField.Name.
            inputResults = Host.UI.Prompt(caption, description, 
                new Collection<System.Management.Automation.Host.FieldDescription>(
                new System.Management.Automation.Host.FieldDescription[] {passwordField }));
            securePwd = (SecureString)inputResults[passwordField.Name].BaseObject;
            // The SecureString is copied into an unmanaged BSTR, then into a managed string, and
            // the BSTR is freed right after.
            pwd = Marshal.SecureStringToBSTR(securePwd);
            password = Marshal.PtrToStringBSTR(pwd);
            Marshal.FreeBSTR(pwd);
            // An empty entry counts as no password given, and the loader receives false.
            if (password == String.Empty)
                return false;
            return true;
        }

        /// <summary>
        /// This always reports that no data is supplied.
        /// </summary>
        public bool QueryData()
        {
            return false;
        }

        //
        // Canceled flag of the operation. It is set while loading auxiliary
        // files or change log file(s).
        //
        public bool IsCanceled
        {
            // The loader reads this flag. StopProcessing is its only setter apart from the reset
            // in ProcessRecord.
            get { return m_canceled; }
        }
        private bool m_canceled;

        public void ShowWarning(string message)
        {
            WriteWarning(message);
        }

        public void InitSteps(string[] stepNames)
        {
            // Only the number of names is kept; the names themselves are not stored. A null array
            // throws here.
            m_stepCount = stepNames.Length;
            m_stepIndex = 0;
        }
        private int m_stepCount;
        private int m_stepIndex;

        /// <summary>
        /// The stepIndex is zero-based and shown one-based. For example, StartStep(1, "Read log")
        /// after InitSteps with 3 names shows "Step 2 of 3 (0% completed)." under the operation
        /// "Read log".
        /// </summary>
        public void StartStep(int stepIndex, string stepName)
        {
            m_stepIndex = stepIndex;
            m_progress.CurrentOperation = stepName;
            m_progress.PercentComplete = 0;
            m_progress.StatusDescription = "Step " + (m_stepIndex + 1).ToString() +
                " of " + m_stepCount.ToString() +
                " (" + m_progress.PercentComplete.ToString() + "% completed).";
            WriteProgress(m_progress);
        }

        /// <summary>
        /// This is set after the first InvalidOperationException from WriteProgress and never
        /// cleared. Only that first message reaches the console; later ones are swallowed silently
        /// for the life of this cmdlet instance.
        /// </summary>
        protected bool m_InvalidOperationCaught;
        public void ProgressStep(int percent)
        {
            // Only the upper end is clamped, so 150 shows as 100 while a negative value passes
            // through unchanged.
            if (percent > 100)
                percent = 100;
            m_progress.PercentComplete = percent;
            m_progress.StatusDescription = "Step " + (m_stepIndex + 1).ToString() +
                " of " + m_stepCount.ToString() +
                " (" + percent.ToString() + "% completed).";
            // A failed progress write must not abort the load, so the exception is caught rather
            // than rethrown.
            try
            {
                WriteProgress(m_progress);
            }
            catch (System.InvalidOperationException ie)
            {
                if (!m_InvalidOperationCaught)
                {
                    m_InvalidOperationCaught = true;
                    Console.WriteLine(ie.Message);
                }
            }
        }

        /// <summary>
        /// This updates the record without writing it. The 100% state appears only when a later
        /// StartStep or ProgressStep calls WriteProgress.
        /// </summary>
        public void FinishStep()
        {
            m_progress.PercentComplete = 100;
            m_progress.StatusDescription = "Step " + (m_stepIndex + 1).ToString() +
                " of " + m_stepCount.ToString() +
                " (" + m_progress.PercentComplete.ToString() + "% completed).";
        }

        //
        // Progress indicator
        //
        private ProgressRecord m_progress;
    }

    //
    // Cmdlet New-QLRSqlReader: Open Log Reader for SQL Server object model.
    //
	[Cmdlet(VerbsCommon.New, "QLRSqlReader")]
    public class New_QLRSqlReaderCommand : New_QLRSqlCommand
	{
        //
        // Construct command
        //
        public New_QLRSqlReaderCommand()
        {
        }

        //
        // Load operation mode
        //
        [Parameter(
            Position = 0,
            ParameterSetName = "Online",
            HelpMessage = "Online Transaction Log",
            Mandatory = true)]
        public SwitchParameter Online
        {
            // Each of the three switches at position 0 is mandatory in its own parameter set, so
            // naming one of them selects the set and the other parameters that go with it.
            get { return m_online; }
            set { m_online = value; }
        }
        private bool m_online;

        [Parameter(
            Position = 0,
            ParameterSetName = "Offline",
            HelpMessage = "Offline Transaction Log",
            Mandatory = true)]
        public SwitchParameter Offline
        {
            get { return m_offline; }
            set { m_offline = value; }
        }
        private bool m_offline;

        [Parameter(
            Position = 0,
            ParameterSetName = "Backup",
            HelpMessage = "Native or LiteSpeed Backup File",
            Mandatory = true)]
        public SwitchParameter Backup
        {
            get { return m_backup; }
            set { m_backup = value; }
        }
        private bool m_backup;

        //
        // Connection options
        //
        [Parameter(
            Position = 1,
            ParameterSetName = "Online",
            HelpMessage = "MS SQL Server instance name",
            Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string ServerName
        {
            get { return m_serverName; }
            set { m_serverName = value; }
        }
        /// <summary>
        /// Starts empty rather than null. ValidateNotNullOrEmpty rejects empty values when the
        /// parameter is bound.
        /// </summary>
        private string m_serverName = String.Empty;

        [Parameter(
            Position = 2,
            ParameterSetName = "Online",
            HelpMessage = "Database name",
            Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string DatabaseName
        {
            get { return m_databaseName; }
            set { m_databaseName = value; }
        }
        private string m_databaseName = String.Empty;

        [Parameter(
            Position = 3,
            ParameterSetName = "Online",
            HelpMessage = "Authentification mode (Windows, SQLServer, Predefined)",
            Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public AuthMode LoginMode
        {
            get { return m_authMode; }
            set { m_authMode = value; }
        }
        /// <summary>
        /// BeginProcessingOnline prompts for a mode only when this still equals AuthMode.None.
        /// </summary>
        private AuthMode m_authMode;

        [Parameter(
            Position = 4,
            ParameterSetName = "Online",
            HelpMessage = "SQL Server login name.",
            Mandatory = false)]
        public string Login
        {
            get { return m_userName; }
            set { m_userName = value; }
        }
        /// <summary>
        /// This is used only for SQL Server authentication. When it is null or empty in that mode,
        /// both login and password are prompted for.
        /// </summary>
        private string m_userName;

        [Parameter(
            Position = 5,
            ParameterSetName = "Online",
            HelpMessage = "Login password.",
            Mandatory = false)]
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }
        /// <summary>
        /// Null and empty mean different things here. A null password triggers a prompt when a
        /// login is given, while an empty string is accepted as is.
        /// </summary>
        private string m_password;

        //
        // Configuration file
        //
        [Parameter(
            ParameterSetName = "Online",
            HelpMessage = "Configuration file name",
            Mandatory = false)]
        public string ConfigFile
        {
            get { return m_configFile; }
            set { m_configFile = value; }
        }
        /// <summary>
        /// This is read only in the Predefined mode, where null becomes an empty string before
        /// ConfigWrapper opens it.
        /// </summary>
        private string m_configFile;

        //
        // Offline database files
        //
        [Parameter(
            Position = 1,
            ParameterSetName = "Offline",
            HelpMessage = "Primary database data file",
            Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string PrimaryDataFile
        {
            get { return m_primaryFile; }
            set { m_primaryFile = value; }
        }
        private string m_primaryFile = String.Empty;

        [Parameter(
            Position = 2,
            ParameterSetName = "Offline",
            HelpMessage = "Secondary database data and log files",
            Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string[] SecondaryFile
        {
            // Patterns here are resolved by GetPath in LoadReaderOffline, and entries that are not
            // existing files are dropped.
            get { return m_secondaryFiles; }
            set { m_secondaryFiles = value; }
        }
        private string[] m_secondaryFiles;

        //
        // Backup file paths
        //
        [Parameter(
            Position = 1,
            ParameterSetName = "Backup",
            HelpMessage = "Database Full Backup file path",
            Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public string FullBackup
        {
            get { return m_fullBackup; }
            set { m_fullBackup = value; }
        }
        private string m_fullBackup = String.Empty;

        //
        // Additional log files
        //
        [Parameter(HelpMessage = "Addition Transaction Log Backup files", Mandatory = false)]
        public string[] LogBackup
        {
            // No parameter set is named, so this belongs to all three modes. Null means no extra
            // log backups.
            get { return m_logBackups; }
            set { m_logBackups = value; }
        }
        private string[] m_logBackups;

        //
        // Title of the load progress indicator
        //
        protected override string LoadProgressTitle
        {
            get 
            {
                // An empty title comes back only when no switch is true, which BeginProcessing
                // rejects before any load runs.
                if (m_online)
                    return "Load online log";
                else if (m_offline)
                    return "Load offline daabase";
                else if (m_backup)
                    return "Load backup file(s)";
                return String.Empty;
            }
        }

        //
        // Initialize
        //
        protected override void BeginProcessing()
        {
            // BeginProcessing runs once before ProcessRecord, so credential prompts appear at most
            // once per invocation.
            if (m_online)
            {
                BeginProcessingOnline();
                return;
            }
            else if (m_offline)
            {
                BeginProcessingOffline();
                return;
            }
            else if (m_backup)
            {
                BeginProcessingBackup();
                return;
            }
            // This is reached when the chosen set's switch is false, for example -Online:$false.
            ThrowTerminatingError(new ErrorRecord(
                new ApplicationException("Invalid parameter set"),
                "InvalidParameterSet", ErrorCategory.InvalidArgument, null));
        }

        //
        // Initialize online processing
        //
        protected virtual void BeginProcessingOnline()
        {
            int choice;
            ChoiceDescription authW;
            ChoiceDescription authS;
            ChoiceDescription authC;
            Collection<ChoiceDescription> choices;

            // request authentification mode
            if (m_authMode == AuthMode.None)
            {
                string caption = String.Format("Connect to {0}.", m_serverName);
                string question = "Type authentification mode to connect to the server:";
                authW = new ChoiceDescription("&Windows");
                authW.HelpMessage = "Windows authentification mode";
                authS = new ChoiceDescription("&SQLServer");
                authS.HelpMessage = "SQL Server authentification mode";
                authC = new ChoiceDescription("&Predefined");
                authC.HelpMessage = "Predefined connection parameters";
                choices = new Collection<ChoiceDescription>(
                    new ChoiceDescription[] { authW, authS, authC });
                // Choice 0 (Windows) is the default when the user just accepts.
                choice = Host.UI.PromptForChoice(caption, question, choices, 0);
                // Index 1 maps to Native (SQL Server login), and any index other than 0 or 1 falls
                // through to Predefined.
                if (choice == 0)
                    m_authMode = AuthMode.Windows;
                else if (choice == 1)
                    m_authMode = AuthMode.Native;
                else
                    m_authMode = AuthMode.Predefined;
            }

            // SQL Server authentication needs a login and a password. What is missing decides
            // which prompt is shown.
            if (m_authMode == AuthMode.Native)
            {
                // With no login, both fields are prompted, and a -Password given on the command
                // line is replaced by the typed one.
                if (m_userName == null || m_userName == String.Empty)
                {
                    string caption = String.Format("Connect to {0}.", m_serverName);
                    string description = "Type the username and password to connect to the server.";
                    System.Management.Automation.Host.FieldDescription loginField =
                        new System.Management.Automation.Host.FieldDescription("Login");
                    loginField.HelpMessage = "The username to connect to the server";
                    loginField.IsMandatory = true;
                    loginField.Label = "Login";
                    loginField.SetParameterType(typeof(String));
                    System.Management.Automation.Host.FieldDescription passwordField =
                        new System.Management.Automation.Host.FieldDescription("Password");
                    passwordField.HelpMessage = "The password to connect to the server";
                    passwordField.IsMandatory = true;
                    passwordField.Label = "Password";
                    passwordField.SetParameterType(typeof(SecureString));
                    Dictionary<string, PSObject> inputResults = Host.UI.Prompt(caption, description,
                        new Collection<System.Management.Automation.Host.FieldDescription>(
                        new System.Management.Automation.Host.FieldDescription[] { loginField, passwordField }));
                    // The login comes from the PSObject's text form, while the password goes
                    // through the same BSTR copy that QueryPassword uses.
                    m_userName = inputResults[loginField.Name].BaseObject.ToString();
                    SecureString securePwd = (SecureString)inputResults[passwordField.Name].BaseObject;
                    IntPtr pwd = Marshal.SecureStringToBSTR(securePwd);
                    m_password = Marshal.PtrToStringBSTR(pwd);
                    Marshal.FreeBSTR(pwd);
                }
                else if (m_password == null)
                {
                    string caption = String.Format("Connect to {0}.", m_serverName);
                    string description = "Type the password for user " +
                        m_userName + ".";
                    System.Management.Automation.Host.FieldDescription passwordField =
                        new System.Management.Automation.Host.FieldDescription("Password");
                    passwordField.HelpMessage = "The password to connect to the server";
                    passwordField.IsMandatory = true;
                    passwordField.Label = "Password";
                    passwordField.SetParameterType(typeof(SecureString));
                    Dictionary<string, PSObject> inputResults = Host.UI.Prompt(caption, description,
                        new Collection<System.Management.Automation.Host.FieldDescription>(
                        new System.Management.Automation.Host.FieldDescription[] { passwordField }));
                    SecureString securePwd = (SecureString)inputResults[passwordField.Name].BaseObject;
                    IntPtr pwd = Marshal.SecureStringToBSTR(securePwd);
                    m_password = Marshal.PtrToStringBSTR(pwd);
                    Marshal.FreeBSTR(pwd);
                }
            }
            else if (m_authMode == AuthMode.Predefined)
            {
                // Null is turned into an empty string here, which is the value LoadReaderOnline
                // hands to ConfigWrapper.
                if (m_configFile == null)
                    m_configFile = String.Empty;
            }
        }

        //
        // Initialize offline processing
        //
        protected virtual void BeginProcessingOffline()
        {
        }

        //
        // Initialize backup file processing
        //
        protected virtual void BeginProcessingBackup()
        {
        }

        //
        // Open Log Reader for SQL Server and load change log file(s)
        //
        protected override void LoadReader(LogReaderSQL reader, ICallbackHandler callback)
        {
            // This dispatches on the same switches and in the same order as BeginProcessing, so
            // the mode chosen there is the one loaded here.
            try
            {
                if (m_online)
                {
                    LoadReaderOnline(reader, callback);
                }
                else if (m_offline)
                {
                    LoadReaderOffline(reader, callback);
                }
                else if (m_backup)
                {
                    LoadReaderBackup(reader, callback);
                }
                else
                {
                    ThrowTerminatingError(new ErrorRecord(
                        new ApplicationException("Invalid parameter set"),
                        "InvalidParameterSet", ErrorCategory.InvalidArgument, null));
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the one from ThrowTerminatingError above, writes its
                // stack trace to the debug stream. It is then rethrown with throw;, which keeps
                // the original stack.
                WriteDebug(ex.StackTrace);
                throw;
            }
        }

        //
        // Open Log Reader for SQL Server and load online log
        //
        protected virtual void LoadReaderOnline(LogReaderSQL reader, ICallbackHandler callback)
        {
            // initalize connect parameters
            ConnectParams cp = new ConnectParams();
            // Server and Database are set before the mode branch, so in Predefined mode
            // LoadConnectionInfo receives an object that already holds them.
            cp.Server = m_serverName;
            cp.Database = m_databaseName;
            if (m_authMode == AuthMode.Predefined)
            {
                ConfigWrapper cfg = new ConfigWrapper(m_configFile);
                cfg.LoadConnectionInfo(cp);
            }
            else if (m_authMode == AuthMode.Windows)
            {
                // Windows authentication uses the current identity, so Login and Password stay
                // unset.
                cp.NTAuth = true;
            }
            else
            {
                // Native mode ends up here, and so does any other AuthMode value. Null credentials
                // become empty strings.
                cp.NTAuth = false;
                cp.Login = m_userName == null ? String.Empty : m_userName;
                cp.Password = m_password == null ? String.Empty : m_password;
            }

            // initialize load parameters
            OnlineParameters param = new OnlineParameters();
            param.ConnectParams = cp;
            // The extra log backups are resolved here and attached to the same parameter object
            // before loading.
            initLogBackups(param);

            // now load online
            reader.LoadOnline(param, callback);

            // check agent status
            if (!reader.IsAgentInstalled)
                WriteWarning("The Server Components are not installed.");
        }

        //
        // Open Log Reader for SQL Server and load offline log
        //
        protected virtual void LoadReaderOffline(LogReaderSQL reader, ICallbackHandler callback)
        {
            // load full pathes for secondary data and log files
            m_secondaryFiles = GetPath(m_secondaryFiles);

            // initialize load params
            OfflineParameters param = new OfflineParameters();
            // This must run before initLogBackups and LoadOffline. It fills PrimaryDataFile and
            // the secondary and log file lists, and it throws if any file named by the primary
            // file's catalog has no path.
            loadFilesInfo(param);
            initLogBackups(param);

            // now load offline
            reader.LoadOffline(param, callback);
        }

        //
        // Open Log Reader for SQL Server and load backup log file(s)
        //
        protected virtual void LoadReaderBackup(LogReaderSQL reader, ICallbackHandler callback)
        {
            BackupParameters param = new BackupParameters();
            // This path goes to the loader exactly as typed. Unlike LogBackup it is not passed
            // through GetPath, so wildcards and PowerShell-relative paths are not expanded here.
            param.FullBackupFile = m_fullBackup;
            initLogBackups(param);
            reader.LoadBackup(param, callback);
        }

        //
        // Get list of the addition transaction log files
        //
        private void initLogBackups(LoadParameters param)
        {
            // The list is cleared first, so it holds only this cmdlet's resolved log backups, or
            // nothing when LogBackup is null.
            param.LogBackupFiles.Clear();
            if (m_logBackups != null)
                param.LogBackupFiles.AddRange(GetPath(m_logBackups));
        }

        /// <summary>
        /// This reads the file catalog stored in the primary data file, then matches each supplied
        /// file to a catalog entry by FileID and copies its FileName. Any catalog entry left
        /// without a name stops the load. For example, if the catalog lists a secondary with ID 3
        /// and a log with ID 2 but only the ID 3 file is supplied, the log entry keeps an empty
        /// name and Error_FileNotSet is thrown with its logical name.
        /// </summary>
        private void loadFilesInfo(OfflineParameters param)
        {
            DetachDataReader.DbFileInfo secFileInfo;
            
            // check format of primary file
            if (DetachDataReader.TestFileType(m_primaryFile) != DbFileType.Primary)
                throw new Exception(Settings.GetString("Error_FileNotPrimary", m_primaryFile));
            param.PrimaryDataFile = m_primaryFile;

            // read section dbfile of the primary data file
            param.SecondaryDataFiles.Clear();
            param.LogFiles.Clear();
            DetachDataReader dataReader = new DetachDataReader();
            try
            {
                // The primary file is opened alone, with an empty list of extra files, just to
                // read its catalog.
                dataReader.Open(m_primaryFile, new string[0]);
                foreach (DetachDataReader.DbFileInfo dbFile in dataReader.Files)
                {
                    // Only Transaction and Secondary entries are collected, and other types in the
                    // catalog are skipped.
                    if (dbFile.Type == DbFileType.Transaction)
                        param.LogFiles.Add(dbFile);
                    else if (dbFile.Type == DbFileType.Secondary)
                        param.SecondaryDataFiles.Add(dbFile);
                }
            }
            finally
            {
                // The primary file is closed even when reading the catalog throws.
                dataReader.Close();
            }

            // read secondary files
            if (m_secondaryFiles != null)
            {
                foreach (string secondaryFile in m_secondaryFiles)
                {
                    // Each supplied file is opened on its own to read its type and FileID, and it
                    // is closed in the finally block even if opening fails.
                    secFileInfo = new DetachDataReader.DbFileInfo(secondaryFile);
                    try
                    {
                        secFileInfo.Open();
                        // Supplied files of any other type are ignored. So is a file whose FileID
                        // matches no catalog entry, without any error.
                        if (secFileInfo.Type == DbFileType.Secondary)
                        {
                            foreach (DetachDataReader.DbFileInfo dbFile in param.SecondaryDataFiles)
                            {
                                // The first entry with a matching FileID takes the file's name.
                                // When two supplied files share an ID, the later one overwrites
                                // the earlier.
                                if (dbFile.FileID == secFileInfo.FileID)
                                {
                                    dbFile.FileName = secFileInfo.FileName;
                                    break;
                                }
                            }
                        }
                        else if (secFileInfo.Type == DbFileType.Transaction)
                        {
                            foreach (DetachDataReader.DbFileInfo dbFile in param.LogFiles)
                            {
                                if (dbFile.FileID == secFileInfo.FileID)
                                {
                                    dbFile.FileName = secFileInfo.FileName;
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        secFileInfo.Close();
                    }
                }
            }

            // check log and secondary files full names
            foreach (DetachDataReader.DbFileInfo dbFile in param.SecondaryDataFiles)
            {
                if (dbFile.FileName == String.Empty)
                    throw new Exception(Settings.GetString("Error_FileNotSet", dbFile.LogicalName));
            }
            foreach (DetachDataReader.DbFileInfo dbFile in param.LogFiles)
            {
                if (dbFile.FileName == String.Empty)
                    throw new Exception(Settings.GetString("Error_FileNotSet", dbFile.LogicalName));
            }
        }
    }

    ///
    // Cmdlet Get-QLRSqlTransaction: Gets catalogued transactions log.
    //
    [Cmdlet(VerbsCommon.Get, "QLRSqlTransaction")]
    public class Get_QLRSqTransactionCommand: Cmdlet
    {
        //
		// Construct command
		//
        public Get_QLRSqTransactionCommand()
		{
		}

        //
        // Log reader wrapper for SQL Server
        //
        [Parameter(
            Position = 0,
            HelpMessage = "Quest Log Reader for SQL Server instance",
            Mandatory = true)]
        public LogReaderSSWrapper Reader
        {
            // The parameter is mandatory but is not taken from the pipeline, so the wrapper
            // written by New-QLRSqlReader has to be passed by position or name.
            get { return m_reader; }
            set { m_reader = value; }
        }
        private LogReaderSSWrapper m_reader;

        //
        // Filter dates of selected transactions
        //
        [Parameter(HelpMessage = "Get transactions only after this date", Mandatory = false)]
        public DateTime After
        {
            get { return m_after; }
            set { m_after = value; }
        }
        /// <summary>
        /// MinValue and MaxValue span the full DateTime range, so leaving After and Before unbound
        /// applies no date limit.
        /// </summary>
        private DateTime m_after = DateTime.MinValue;

        [Parameter(HelpMessage = "Get transactions only before this date", Mandatory = false)]
        public DateTime Before
        {
            get { return m_before; }
            set { m_before = value; }
        }
        private DateTime m_before = DateTime.MaxValue;

        //
        // Cmdlet processing method
        //
        protected override void ProcessRecord()
        {
            // Mandatory binding does not stop an explicit $null, so both checks stop the command
            // before any enumeration.
            if (m_reader == null)
            {
                ThrowTerminatingError(new ErrorRecord(
                    new ArgumentException("Log Reader not set."),
                    "ParameterNotSet", ErrorCategory.InvalidArgument, null));
            }

            if (!m_reader.IsOpen)
            {
                ThrowTerminatingError(new ErrorRecord(
                    new ArgumentException("Log Reader is closed."),
                    "LogReaderClosed", ErrorCategory.InvalidOperation, null));
            }

            // Each item is written to the pipeline as the wrapper produces it. The delegate always
            // returns true and never stops the enumeration early.
            m_reader.EnumTransactions(
                delegate(object data)
                {
                    WriteObject(data);
                    return true;
                },
                m_after, m_before);
        }
    }

    ///
    // Cmdlet Get-QLRSqlRecord: Gets catalogued change records.
    //
    [Cmdlet(VerbsCommon.Get, "QLRSqlRecord")]
    public class Get_QLRSqRecordCommand : Cmdlet
    {
        //
        // Construct command
        //
        public Get_QLRSqRecordCommand()
		{
		}

        //
        // Log reader wrapper for SQL Server
        //
        [Parameter(
            Position = 0,
            HelpMessage = "Quest Log Reader for SQL Server instance",
            Mandatory = true)]
        public LogReaderSSWrapper Reader
        {
            // The parameter is mandatory but is not taken from the pipeline, so the wrapper has to
            // be passed by position or name.
            get { return m_reader; }
            set { m_reader = value; }
        }
        private LogReaderSSWrapper m_reader;

        //
        // Filter dates of selected change records
        //
        [Parameter(HelpMessage = "Get records only after this date", Mandatory = false)]
        public DateTime After
        {
            get { return m_after; }
            set { m_after = value; }
        }
        /// <summary>
        /// Left at MinValue and MaxValue, the range covers every date, so unbound After and Before
        /// impose no limit.
        /// </summary>
        private DateTime m_after = DateTime.MinValue;

        [Parameter(HelpMessage = "Get records only before this date", Mandatory = false)]
        public DateTime Before
        {
            get { return m_before; }
            set { m_before = value; }
        }
        private DateTime m_before = DateTime.MaxValue;

        //
        // Cmdlet processing method
        //
        protected override void ProcessRecord()
        {
            // An explicit $null or a closed wrapper ends the command with a terminating error
            // before any records are read.
            if (m_reader == null)
            {
                ThrowTerminatingError(new ErrorRecord(
                    new ArgumentException("Log Reader not set."), 
                    "ParameterNotSet", ErrorCategory.InvalidArgument, null));
            }

            if (!m_reader.IsOpen)
            {
                ThrowTerminatingError(new ErrorRecord(
                    new ArgumentException("Log Reader is closed."),
                    "LogReaderClosed", ErrorCategory.InvalidOperation, null));
            }

            // Every change record in the range is written as it is enumerated, and the delegate's
            // true result never stops early.
            m_reader.EnumRecords(
                delegate(object data)
                {
                    WriteObject(data);
                    return true;
                },
                m_after, m_before);
        }
    }

    ///
    // Cmdlet Get-QLRSqlCommand: Gets catalogued applied commands.
    //
    [Cmdlet(VerbsCommon.Get, "QLRSqlCommand")]
    public class Get_QLRSqCommandCommand : Cmdlet
    {
        //
        // Construct command
        //
        public Get_QLRSqCommandCommand()
		{
		}

        //
        // Log reader wrapper for SQL Server
        //
        [Parameter(
            Position = 0,
            HelpMessage = "Quest Log Reader for SQL Server instance",
            Mandatory = true)]
        public LogReaderSSWrapper Reader
        {
            // The parameter is mandatory but is not taken from the pipeline, so the wrapper has to
            // be passed by position or name.
            get { return m_reader; }
            set { m_reader = value; }
        }
        private LogReaderSSWrapper m_reader;

        //
        // Filter dates of selected commands
        //
        [Parameter(HelpMessage = "Get commands only after this date", Mandatory = false)]
        public DateTime After
        {
            get { return m_after; }
            set { m_after = value; }
        }
        /// <summary>
        /// The defaults cover the full DateTime range, so without After or Before every command is
        /// in range.
        /// </summary>
        private DateTime m_after = DateTime.MinValue;

        [Parameter(HelpMessage = "Get commands only before this date", Mandatory = false)]
        public DateTime Before
        {
            get { return m_before; }
            set { m_before = value; }
        }
        private DateTime m_before = DateTime.MaxValue;

        //
        // Cmdlet processing method
        //
        protected override void ProcessRecord()
        {
            // A null or closed wrapper stops the command here, before EnumCommands is called.
            if (m_reader == null)
            {
                ThrowTerminatingError(new ErrorRecord(
                    new ArgumentException("Log Reader not set."),
                    "ParameterNotSet", ErrorCategory.InvalidArgument, null));
            }

            if (!m_reader.IsOpen)
            {
                ThrowTerminatingError(new ErrorRecord(
                    new ArgumentException("Log Reader is closed."),
                    "LogReaderClosed", ErrorCategory.InvalidOperation, null));
            }

            // Commands are written one by one as the wrapper produces them, and returning true
            // keeps the enumeration going to the end.
            m_reader.EnumCommands(
                delegate(object data)
                {
                    WriteObject(data);
                    return true;
                },
                m_after, m_before);
        }
    }
}
