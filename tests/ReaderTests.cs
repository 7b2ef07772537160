/*
 * Tests the reader cmdlets against the ten-record log in s_log. The sources covered are online,
 * offline and backup, along with time filtering of records, transactions and commands and the
 * listing of log files and virtual log files. Each log line holds tab-separated LSN, timestamp,
 * transaction ID, operation, object and data. Online writes this log as a new instance's Sales
 * log.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Quest.LogReader.SqlServer.Tests
{
    public class ReaderTests
    {
        private readonly string m_folder = Shell.NewFolder();

        /// <summary>
        /// Transaction 1 inserts and updates (committed), 2 deletes (aborted), 3 deletes (committed)
        /// in a second virtual log file.
        /// </summary>
        internal static readonly string[] s_log =
        {
            Rec("00000010:00000001:0001", "10:00:00", "0000:0001", "LOP_BEGIN_XACT", "", "AddOrder"),
            Rec("00000010:00000001:0002", "10:00:01", "0000:0001", "LOP_INSERT_ROWS", "dbo.Orders", "id=1, name=\"<b>\""),
            Rec("00000010:00000001:0003", "10:00:02", "0000:0001", "LOP_MODIFY_ROW", "dbo.Orders", "id=1"),
            Rec("00000010:00000001:0004", "10:00:03", "0000:0001", "LOP_COMMIT_XACT"),
            Rec("00000010:00000002:0001", "11:00:00", "0000:0002", "LOP_BEGIN_XACT", "", "DropOrder"),
            Rec("00000010:00000002:0002", "11:00:01", "0000:0002", "LOP_DELETE_ROWS", "dbo.Orders", "id=1"),
            Rec("00000010:00000002:0003", "11:00:02", "0000:0002", "LOP_ABORT_XACT"),
            Rec("00000011:00000001:0001", "12:00:00", "0000:0003", "LOP_BEGIN_XACT", "", "DropOrder"),
            Rec("00000011:00000001:0002", "12:00:01", "0000:0003", "LOP_DELETE_ROWS", "dbo.Orders", "id=1"),
            Rec("00000011:00000001:0003", "12:00:02", "0000:0003", "LOP_COMMIT_XACT"),
        };

        private static string Rec(string lsn, string time, string transaction, string operation, string obj = "", string data = "")
        {
            // Example: Rec("x", "10:00:00", "t", "op") joins the fields with tabs, puts the shared
            // day before the time and leaves empty object and data fields at the end.
            return string.Join("\t", lsn, "2026-01-01 " + time, transaction, operation, obj, data);
        }

        private string Write(string name, params string[] lines)
        {
            string path = Path.Combine(m_folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        internal static string Online()
        {
            string server = Shell.NewInstance();
            File.WriteAllLines(Path.Combine(Shell.SqlServerDir, server, "Sales.ldf"), s_log);
            // The trailing newline lets callers append a pipeline that uses $r, and
            // -WarningVariable w collects the warnings in $w.
            return $"$r = New-QLRSqlReader -Online {server} Sales -LoginMode Windows -WarningVariable w\n";
        }

        private static string[] Values(string script, string property)
        {
            return Shell.Run(script).Select(o => o.Properties[property].Value.ToString()).ToArray();
        }

        [Fact]
        public void OnlineWarnsWithoutServerComponentsAndSkipsBadLines()
        {
            string server = Shell.NewInstance();
            // Four good records plus a line with too few fields. The count of 4 shows the fifth
            // line was skipped with a warning naming the file and line, and a second warning
            // reports the missing components.
            File.WriteAllLines(Path.Combine(Shell.SqlServerDir, server, "Sales.ldf"), s_log.Take(4).Concat(new[] { "bad\t2026-01-01" }));

            string[] output = Shell.Run($@"
                $r = New-QLRSqlReader -Online {server} Sales -LoginMode Windows -WarningVariable w
                (Get-QLRSqlRecord $r).Count
                $w | ForEach-Object {{ $_.Message }}").Select(o => o.ToString()).ToArray();

            Assert.Equal("4", output[0]);
            Assert.Contains("Sales.ldf, line 5", output[1]);
            Assert.Equal("The Server Components are not installed.", output[2]);
            Assert.Contains($"Cannot open database 'Other' on server '{server}'.",
                Shell.Error($"New-QLRSqlReader -Online {server} Other -LoginMode Windows"));
        }

        [Fact]
        public void OfflineReadsTheLogFilesThatThePrimaryFileLists()
        {
            // The primary lists Sales_log and Sales_data2. Leaving out the secondary file fails
            // with an error naming it, and a log file in the primary position is rejected.
            string primary = Write("Sales.mdf", "Primary 1 Sales", "Transaction 2 Sales_log", "Secondary 3 Sales_data2");
            string secondary = Write("Sales_2.ndf", "Secondary 3 Sales_data2");
            string log = Write("Sales_Log.ldf", new[] { "Transaction 2 Sales_log" }.Concat(s_log).ToArray());

            Assert.Equal(new[] { log }, Values(
                $"$r = New-QLRSqlReader -Offline '{primary}' '{secondary}','{log}'; Get-QLRSqlLogFile $r", "FileName"));
            Assert.Contains("Sales_data2",
                Shell.Error($"New-QLRSqlReader -Offline '{primary}' '{log}'"));
            Assert.Contains($"The file '{log}' is not a primary data file.",
                Shell.Error($"New-QLRSqlReader -Offline '{log}' '{secondary}'"));
        }

        [Fact]
        public void BackupReadsLogBackupsAndEncryptedSetsWithTheirPassword()
        {
            string full = Write("Full.bak", new[] { "BACKUP Sales" }.Concat(s_log.Take(4)).ToArray());
            // The log backup carries a password line, so it opens only with the matching
            // -LsBackupPassword; a wrong one fails with an error naming the backup set.
            string logBackup = Write("Sales_Log1.TRN", new[] { "BACKUP Sales", "PASSWORD s3cret" }.Concat(s_log.Skip(4)).ToArray());

            Assert.Equal(new[] { full, logBackup }, Values(
                $"$r = New-QLRSqlReader -Backup '{full}' -LogBackup '{logBackup}' -LsBackupPassword s3cret; Get-QLRSqlLogFile $r", "FileName"));
            Assert.Contains($"Invalid password for backup set '{logBackup}'.",
                Shell.Error($"New-QLRSqlReader -Backup '{full}' -LogBackup '{logBackup}' -LsBackupPassword wrong"));
        }

        [Fact]
        public void ForceLoadsAnOutOfSequenceLogBackup()
        {
            // The full backup holds the later records and the log backup the earlier ones, yet
            // -Force still loads both, giving all ten.
            string full = Write("Full.bak", new[] { "BACKUP Sales" }.Concat(s_log.Skip(4)).ToArray());
            string logBackup = Write("Log.bak", new[] { "BACKUP Sales" }.Concat(s_log.Take(4)).ToArray());

            Assert.Equal(10, Shell.Run(
                $"$r = New-QLRSqlReader -Backup '{full}' -LogBackup '{logBackup}' -Force; (Get-QLRSqlRecord $r).Count").Single().BaseObject);
        }

        [Fact]
        public void RecordsTransactionsAndCommandsBetweenAfterAndBefore()
        {
            // Both bounds are inclusive here: the records at exactly 10:00:02 and 12:00:00 are
            // returned, six in all.
            string range = "-After '2026-01-01 10:00:02' -Before '2026-01-01 12:00:00'";

            Assert.Equal(new[] { "00000010:00000001:0003", "00000010:00000001:0004", "00000010:00000002:0001",
                "00000010:00000002:0002", "00000010:00000002:0003", "00000011:00000001:0001" },
                Values(Online() + $"Get-QLRSqlRecord $r {range}", "LSN"));
            // Transaction 1 is left out although some of its records come after the bound.
            // Transactions 2 and 3 are listed with their state and three records each.
            Assert.Equal(new[] { "0000:0002/Aborted/3", "0000:0003/Committed/3" },
                Shell.Run(Online() + "Get-QLRSqlTransaction $r -After '2026-01-01 10:00:01'")
                    .Select(o => $"{o.Properties["TransactionID"].Value}/{o.Properties["State"].Value}/{o.Properties["Records"].Value}"));
            // The aborted transaction's DELETE never appears among commands, and within the range
            // only the UPDATE at 10:00:02 remains.
            Assert.Equal(new[] { "INSERT", "UPDATE", "DELETE" }, Values(Online() + "Get-QLRSqlCommand $r", "Operation"));
            Assert.Equal(new[] { "UPDATE" }, Values(Online() + $"Get-QLRSqlCommand $r {range}", "Operation"));
        }

        [Fact]
        public void LogFilesAndTheirVirtualLogFiles()
        {
            // Splitting the log after seven records makes each backup its own log file; the joined
            // values show each virtual file's first and last LSN and its record count.
            string full = Write("Full.bak", new[] { "BACKUP Sales" }.Concat(s_log.Take(7)).ToArray());
            string logBackup = Write("Log.bak", new[] { "BACKUP Sales" }.Concat(s_log.Skip(7)).ToArray());
            string open = $"$r = New-QLRSqlReader -Backup '{full}' -LogBackup '{logBackup}'\n";

            Assert.Equal(new[] { "1", "2" }, Values(open + "Get-QLRSqlLogFile $r", "FileID"));
            Assert.Equal(new[] { "1/16/00000010:00000001:0001/00000010:00000002:0003/7", "2/17/00000011:00000001:0001/00000011:00000001:0003/3" },
                Shell.Run(open + "Get-QLRSqlLogFile $r | Get-QLRSqlVirtualLogFile").Select(o => string.Join("/",
                    o.Properties.Select(p => p.Value))));
            // -FileID selects one file's virtual log files straight from the reader, without
            // piping log files in.
            Assert.Equal(new[] { "17" }, Values(open + "Get-QLRSqlVirtualLogFile -Reader $r -FileID 2", "SequenceNumber"));
        }
    }
}
