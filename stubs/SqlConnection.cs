// Stand-in for SQL Server's tables, which can't be had here: a SqlConnection to a database of a
// stand-in instance (see SqlServerInstance.cs) opens the SQLite file <Database>.db in the
// instance's folder, creating it on first use. It reads the server ("Data Source") and database
// ("Initial Catalog") from the SQL Server connection string; sign-in details are not checked.
using System.Data.Common;
using System.IO;

using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        private string m_server;
        private string m_database;

        public SqlConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            m_server = (string)builder["Data Source"];
            m_database = (string)builder["Initial Catalog"];
        }

        public override void Open()
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = Path.Combine(Stubs.SqlServerInstance.Folder(m_server), m_database + ".db");
            ConnectionString = builder.ConnectionString;
            base.Open();
        }
    }
}
