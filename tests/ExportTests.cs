/*
 * Runs each export cmdlet over the ten records of the online test log and checks the files it
 * writes. The tests cover the CSV, HTML and XML contents, the Data column that only -Full adds,
 * and a Ctrl+C that ends an export and leaves its file closed. The database export must create its
 * table once and append rows on every run. Export runs from the test object's own folder, so
 * relative output names land there.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Quest.LogReader.SqlServer.Tests
{
    public class ExportTests
    {
        private readonly string m_folder = Shell.NewFolder();

        /// <summary>
        /// Pipes the records of an online log to the export command, run in the test's folder.
        /// </summary>
        private string Export(string command, string file = "")
        {
            Shell.Run(ReaderTests.Online() + $"Set-Location '{m_folder}'\nGet-QLRSqlRecord $r | {command}");
            return Path.Combine(m_folder, file);
        }

        [Fact]
        public void CsvHoldsAColumnAPropertyAndDataOnlyWithFull()
        {
            string[] plain = File.ReadAllLines(Export("Out-QLRSqlCsv plain.csv", "plain.csv"));
            string[] full = File.ReadAllLines(Export("Out-QLRSqlCsv full.csv -Full", "full.csv"));

            // Eleven lines are the header plus ten records; -Full adds Data to the five plain
            // columns.
            Assert.Equal(11, plain.Length);
            Assert.Equal("LSN,Time,TransactionID,Operation,Object", plain[0]);
            Assert.Equal("00000010:00000001:0001,01/01/2026 10:00:00,0000:0001,LOP_BEGIN_XACT,", plain[1]);
            Assert.Equal("LSN,Time,TransactionID,Operation,Object,Data", full[0]);
            // The Data value id=1, name="<b>" holds a comma and quotes, so CSV wraps it in quotes
            // and doubles each inner quote.
            Assert.EndsWith(",dbo.Orders,\"id=1, name=\"\"<b>\"\"\"", full[2]);
        }

        [Fact]
        public void HtmlHoldsATableRowARecord()
        {
            string html = File.ReadAllText(Export("Out-QLRSqlHtml out.html -Full", "out.html"));

            // Splitting on <tr> gives one more piece than there are rows: the header row plus ten
            // records.
            Assert.Equal(11, html.Split("<tr>").Length - 1);
            Assert.Contains("<th>Object</th><th>Data</th></tr>", html);
            Assert.Contains("<td>id=1, name=&quot;&lt;b&gt;&quot;</td>", html);
        }

        [Fact]
        public void XmlHoldsAnElementARecord()
        {
            XElement[] records = XDocument.Load(Export("Out-QLRSqlXml out.xml", "out.xml")).Root.Elements("Record").ToArray();

            Assert.Equal(10, records.Length);
            Assert.Equal("00000010:00000001:0002", (string)records[1].Element("LSN"));
            Assert.Null(records[1].Element("Data"));
        }

        /// <summary>
        /// Ctrl+C before the first record and while records flow: the pipeline stops and the export
        /// thread closes the file, its last line whole.
        /// </summary>
        [Fact]
        public void CtrlCEndsTheExportAndClosesTheFile()
        {
            string file = Path.Combine(m_folder, "early.csv");
            // The begin block creates a marker file and then sleeps, so the stop arrives before
            // any record; the CSV must still end up empty and closed.
            Assert.True(Shell.Stop($"& {{ begin {{ [IO.File]::Create('{file}.begun').Close(); [Threading.Thread]::Sleep(2000) }} process {{ $_ }} }} | Out-QLRSqlCsv '{file}'",
                () => File.Exists(file + ".begun")), "Out-QLRSqlCsv hangs on Ctrl+C");
            Assert.Empty(ReadWhenClosed(file));

            file = Path.Combine(m_folder, "stopped.csv");
            // Versions 1.1, 1.2 and so on flow until the stop. The last line's Minor equals its
            // data line count, which proves that no line was cut off or skipped.
            Assert.True(Shell.Stop($"& {{ foreach ($i in 1..10000000) {{ [Version]::new(1, $i) }} }} | Out-QLRSqlCsv '{file}'",
                () => File.Exists(file) && new FileInfo(file).Length > 0), "Out-QLRSqlCsv hangs on Ctrl+C");
            string[] lines = ReadWhenClosed(file);
            Assert.Equal("Major,Minor,Build,Revision,MajorRevision,MinorRevision", lines[0]);
            Assert.Equal($"1,{lines.Length - 1},-1,-1,-1,-1", lines[^1]);
        }

        private static string[] ReadWhenClosed(string file)
        {
            string[] lines = null;
            // ReadAllLines throws IOException while the exporter still holds the file, so the read
            // is retried for up to ten seconds.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try { lines = File.ReadAllLines(file); return true; }
                catch (IOException) { return false; }
            }, TimeSpan.FromSeconds(10)), "the export file stays open");
            return lines;
        }

        [Fact]
        public void DatabaseCreatesTheTableOnceAndInsertsARowARecord()
        {
            string server = Shell.NewInstance();
            // Both runs write the same table, first with positional arguments and a Windows login,
            // then with named ones and a SQL login. Twenty rows, two of them inserts, show the
            // table was created once and both runs appended.
            Export($"Out-QLRSqlDatabase {server} Exports Changes -LoginMode Windows -Full");
            Export($"Out-QLRSqlDatabase -ServerName {server} -DatabaseName Exports -TableName Changes -LoginMode SQLServer sa x -Full");

            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Shell.SqlServerDir, server, "Exports.db")))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*), MAX(Data) FROM Changes WHERE Operation = 'LOP_INSERT_ROWS'";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    Assert.Equal(2L, reader.GetInt64(0));
                    Assert.Equal("id=1, name=\"<b>\"", reader.GetString(1));
                }
                command.CommandText = "SELECT COUNT(*) FROM Changes";
                Assert.Equal(20L, command.ExecuteScalar());
            }
        }

        [Fact]
        public void DatabaseOnAServerWithNoInstanceEndsInAnError()
        {
            Task<string> export = Task.Run(() => Shell.Error(ReaderTests.Online() +
                "Get-QLRSqlRecord $r | Out-QLRSqlDatabase NOSUCHSRV Exports Changes -LoginMode Windows"));

            // The sixty-second bound turns a hang on an unreachable server into a failure.
            Assert.True(export.Wait(TimeSpan.FromSeconds(60)), "Out-QLRSqlDatabase hangs");
            Assert.Contains("Cannot connect to server 'NOSUCHSRV'.", export.Result);
        }
    }
}
