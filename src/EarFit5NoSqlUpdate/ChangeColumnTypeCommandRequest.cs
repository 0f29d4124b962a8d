/*
 * Changes a column's type while keeping its values, and runs only when the column exists. The
 * values move out to a temporary column, the column is dropped and added again with the new type,
 * and the values move back. Each step is one ALTER or UPDATE statement, run on the caller's
 * connection and transaction through the base class helpers. ChangeColumnWidth goes through the
 * same steps with the string type, so only the nvarchar width changes.
 */
using System;
using System.Data;

namespace EarFit5NoSqlUpdate
{
    /// <summary>
    /// Gives a column another type, keeping its values: they wait in a temporary column while the
    /// column is dropped and added again.
    /// </summary>
    class ChangeColumnTypeCommandRequest : ColumnChangeRequest
    {
        internal ChangeColumnTypeCommandRequest(string tableName, string columnName, Type type, int width, bool identity)
            : base(tableName, columnName, type, width, identity)
        {
        }

        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            return ColumnExists(conn, trans, _columnName);
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            // If a column with this name plus the _Converting suffix is already in the table, the
            // first ADD fails before any data has moved.
            string temporaryColumn = _columnName + "_Converting";
            // The temporary column is never IDENTITY, so it can take the copied values as they
            // are.
            AddColumn(connection, trans, temporaryColumn, false);
            CopyColumn(connection, trans, _columnName, temporaryColumn);
            // The old column has to be dropped before a column with its name can be added again
            // with the new type.
            DropColumn(connection, trans, _columnName);
            AddColumn(connection, trans, _columnName, _identity);
            CopyColumn(connection, trans, temporaryColumn, _columnName);
            DropColumn(connection, trans, temporaryColumn);
            return true;
        }

        public override string ToString()
        {
            return string.Format("Change column type: {0}.{1} to {2}", _tableName, _columnName, _type.Name);
        }
    }

    /// <summary>
    /// Gives a text column another width, keeping its values.
    /// </summary>
    class ChangeColumnWidth : ChangeColumnTypeCommandRequest
    {
        /// <summary>
        /// The added column is always nvarchar of the given width and never IDENTITY; for example,
        /// a width of 50 adds nvarchar(50).
        /// </summary>
        internal ChangeColumnWidth(string tableName, string columnName, int width)
            : base(tableName, columnName, typeof(string), width, false)
        {
        }

        public override string ToString()
        {
            return string.Format("Change column width: {0}.{1} to {2}", _tableName, _columnName, _width);
        }
    }
}
