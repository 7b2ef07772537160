/*
 * Writes exported records into a SQL Server table over one connection. Begin opens the connection,
 * WriteColumns builds the parameterized INSERT and creates the table when a probe query fails, and
 * WriteRow runs that INSERT once per record. WriteColumns must run before any WriteRow, because
 * m_insert is only set there.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace Quest.LogReader.SqlServer.PL.Export
{
    /// <summary>
    /// A table of a SQL Server database, created with the records' columns when it does not
    /// exist, and a row inserted a record.
    /// </summary>
    public class ExporterToDB : Exporter
    {
        private ConnectParams m_connectParams;
        private string m_table;
        private SqlConnection m_connection;
        private string m_insert;

        public ExporterToDB(bool full, ConnectParams connectParams, string table)
            : base(full)
        {
            m_connectParams = connectParams;
            m_table = table;
        }

        protected override void Begin()
        {
            // Going through DbConnectionStringBuilder quotes values such as a password holding ';'
            // instead of pasting them in raw.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Data Source"] = m_connectParams.Server;
            builder["Initial Catalog"] = m_connectParams.Database;
            // With NTAuth set, Login and Password never enter the connection string.
            if (m_connectParams.NTAuth)
                builder["Integrated Security"] = "True";
            else
            {
                builder["User ID"] = m_connectParams.Login;
                builder["Password"] = m_connectParams.Password;
            }
            m_connection = new SqlConnection(builder.ConnectionString);
            m_connection.Open();
        }

        protected override void WriteColumns(PropertyInfo[] columns)
        {
            // Example: columns LSN and Time on table Changes give INSERT INTO [Changes] ([LSN],
            // [Time]) VALUES (@p0, @p1).
            m_insert = "INSERT INTO " + Quote(m_table) + " (" + string.Join(", ", columns.Select(c => Quote(c.Name))) +
                ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";

            // A query that fails tells that the table does not exist, on SQL Server and elsewhere.
            try
            {
                // WHERE 1 = 0 returns no rows, so the probe only tests that the table exists; an
                // existing table is kept whatever its columns are.
                Execute("SELECT COUNT(*) FROM " + Quote(m_table) + " WHERE 1 = 0");
            }
            catch (DbException)
            {
                Execute("CREATE TABLE " + Quote(m_table) + " (" +
                    string.Join(", ", columns.Select(c => Quote(c.Name) + " " + SqlType(c.PropertyType))) + ")");
            }
        }

        protected override void WriteRow(PropertyInfo[] columns, object[] values)
        {
            Execute(m_insert, values);
        }

        protected override void Close()
        {
            if (m_connection != null)
                m_connection.Dispose();
        }

        private void Execute(string sql, params object[] values)
        {
            using (DbCommand command = m_connection.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    // A null is sent as DBNull.Value, because ADO.NET treats a parameter whose
                    // Value is null as not supplied.
                    parameter.Value = values[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
            }
        }

        private static string Quote(string name)
        {
            // A ] inside the name is doubled, so a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static string SqlType(Type type)
        {
            // int? maps like int, int and long both map to BIGINT, and any other type, bool
            // included, is stored as text.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(DateTime))
                return "DATETIME";
            if (type == typeof(int) || type == typeof(long))
                return "BIGINT";
            return "NVARCHAR(4000)";
        }
    }
}
