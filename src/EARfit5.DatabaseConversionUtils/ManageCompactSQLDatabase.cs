using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using EF5.DataTables;

namespace EARfit5.DatabaseConversionUtils
{
    /// <summary>
    /// Reads a legacy SQL Server Compact file.
    /// </summary>
    public static class ManageCompactSQLDatabase
    {
        /// <summary>
        /// Every table of the file, with its columns typed as declared; the connection is closed
        /// afterwards.
        /// </summary>
        public static EF5DataSet LoadDataset(string databaseFile, string password)
        {
            DataSet dataSet = new DataSet();
            using (SqlCeConnection connection = new SqlCeConnection(ConnectionStringMaker.ConnectionString(databaseFile, password)))
            {
                connection.Open();
                List<string> tableNames = new List<string>();
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'TABLE'";
                    using (IDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tableNames.Add(reader.GetString(0));
                        }
                    }
                }
                foreach (string tableName in tableNames)
                {
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT * FROM [" + tableName + "]";
                        dataSet.Tables.Add(ReadTable(command, tableName));
                    }
                }
            }
            return new EF5DataSet(dataSet);
        }

        /// <summary>
        /// The rows the command selects, in a table whose columns have the reader's field types.
        /// </summary>
        public static DataTable ReadTable(IDbCommand command, string tableName)
        {
            DataTable table = new DataTable(tableName);
            using (IDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                }
                object[] values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }
    }
}
