using System.Linq;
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
                DataTable tables;
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'TABLE'";
                    tables = ReadTable(command, "Tables");
                }
                foreach (string tableName in tables.Rows.Cast<DataRow>().Select(row => (string)row[0]))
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
