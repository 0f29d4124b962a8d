/*
 * Drops a column, running only when the table has it.
 */
using System.Data;

namespace EarFit5NoSqlUpdate
{
    /// <summary>
    /// Drops a column when it is there.
    /// </summary>
    class DeleteDatabaseColumnRequest : ColumnChangeRequest
    {
        internal DeleteDatabaseColumnRequest(string tableName, string columnName) : base(tableName, columnName)
        {
        }

        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            return ColumnExists(conn, trans, _columnName);
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            // No check for the column is made here; if the column is already gone, the DROP
            // statement fails.
            DropColumn(connection, trans, _columnName);
            return true;
        }

        public override string ToString()
        {
            return string.Format("Delete column: {0}.{1}", _tableName, _columnName);
        }
    }
}
