/*
 * Adds a missing column, then reads every row back with SELECT * and fills the column in one row
 * at a time. For each row the generator gets the row's ItemArray, and a parameterised UPDATE
 * writes the result to the rows whose key column equals that row's key.
 */
using System;
using System.Data;
using EF5.DataTables;

namespace EarFit5NoSqlUpdate
{
    /// <summary>
    /// Adds a missing column and sets it in each existing row to what the generator makes of that
    /// row's values, the rows matched on the key column.
    /// </summary>
    class CreateDatabaseColumnRequestWithGeneratedData : ColumnChangeRequest
    {
        private readonly string _keyColumn;
        private readonly Func<object[], object> _generator;

        internal CreateDatabaseColumnRequestWithGeneratedData(string tableName, string columnName, Type type, int width,
            bool identity, string keyColumn, Func<object[], object> generator) : base(tableName, columnName, type, width, identity)
        {
            _keyColumn = keyColumn;
            _generator = generator;
        }

        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            return !ColumnExists(conn, trans, _columnName);
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            AddColumn(connection, trans, _columnName, _identity);
            // The statement is built once and used again for every row; only the parameter values
            // change.
            string update = string.Format("UPDATE {0} SET [{1}] = @value WHERE [{2}] = @key", Table, _columnName, _keyColumn);
            // The rows are read after the ADD, so ItemArray also holds the new column, which is
            // still DBNull.
            foreach (EF5DataRow row in ExecuteQuery(connection, trans, "SELECT * FROM " + Table).Rows)
            {
                // If two rows share a key, each UPDATE writes to both, so both end up with the
                // value generated for the one read last.
                ExecuteNonQuery(connection, trans, update, new[] { "@value", "@key" },
                    new[] { _generator(row.ItemArray), row[_keyColumn] });
            }
            return true;
        }

        public override string ToString()
        {
            return string.Format("Create column: {0}.{1} generated for each {2}", _tableName, _columnName, _keyColumn);
        }
    }
}
