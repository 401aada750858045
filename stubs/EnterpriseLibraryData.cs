// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data (Enterprise Library Data Access Block),
// which can't be had here. Only the members the service calls are written. They hand on to
// MySqlConnector: a procedure runs as "CALL name(@p0,@p1,...)" against the WebAdmin MariaDB
// database (db/WebAdmin.sql); trailing parameters the caller leaves out go as NULL.
using System;
using System.Collections.Concurrent;
using System.Data;
using MySqlConnector;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        public static Database CreateDatabase(string connectionString, bool b)
        {
            return new Database(connectionString);
        }
    }

    public class Database
    {
        // Parameter count of each procedure, looked up once per name.
        private static readonly ConcurrentDictionary<string, int> parameterCounts = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DataSet ExecuteDataSet(string procedureName, params object[] values)
        {
            DataSet ds = new DataSet();
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                using (MySqlDataReader reader = CreateCommand(connection, procedureName, values).ExecuteReader())
                {
                    // Every result set becomes a table named Table, Table1, Table2..., empty ones too.
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        DataTable table = ds.Tables.Add(ds.Tables.Count == 0 ? "Table" : "Table" + ds.Tables.Count);
                        for (int i = 0; i < reader.FieldCount; i++)
                            table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                        object[] row = new object[reader.FieldCount];
                        while (reader.Read())
                        {
                            reader.GetValues(row);
                            table.Rows.Add(row);
                        }
                        table.AcceptChanges();
                    } while (reader.NextResult());
                }
            }
            return ds;
        }

        public int ExecuteNonQuery(string procedureName, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                return CreateCommand(connection, procedureName, values).ExecuteNonQuery();
            }
        }

        public object ExecuteScalar(string procedureName, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                return CreateCommand(connection, procedureName, values).ExecuteScalar();
            }
        }

        private static MySqlCommand CreateCommand(MySqlConnection connection, string procedureName, object[] values)
        {
            if (values == null) values = new object[0];
            // Enterprise Library checks the values against the procedure's parameter count and
            // throws InvalidOperationException when they differ. This stub takes the larger of the
            // two counts instead, so too few values are padded and extra values are still sent.
            int count = Math.Max(values.Length, parameterCounts.GetOrAdd(procedureName, name => CountParameters(connection, name)));
            MySqlCommand command = new MySqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = "@p" + i;
                object value = i < values.Length ? values[i] : null;
                if (value is Enum) value = Convert.ToInt32(value);
                command.Parameters.AddWithValue(names[i], value ?? DBNull.Value);
            }
            command.CommandText = "CALL " + procedureName + "(" + string.Join(",", names) + ")";
            return command;
        }

        private static int CountParameters(MySqlConnection connection, string procedureName)
        {
            using (MySqlCommand command = new MySqlCommand("SELECT COUNT(*) FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @name AND ORDINAL_POSITION > 0", connection))
            {
                command.Parameters.AddWithValue("@name", procedureName);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
