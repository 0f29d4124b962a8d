using System;
using System.Data;

namespace EarFit5NoSqlUpdate
{
    /// <summary>
    /// Adds a new column holding a copy of the source column, when the source is there and the
    /// new column is not.
    /// </summary>
    class DuplicateDatabaseColumnRequest : ColumnChangeRequest
    {
        protected readonly string _newColumnName;

        internal DuplicateDatabaseColumnRequest(string tableName, string columnName, string newColumnName, Type type,
            int width, bool identity) : base(tableName, columnName, type, width, identity)
        {
            _newColumnName = newColumnName;
        }

        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            return ColumnExists(conn, trans, _columnName) && !ColumnExists(conn, trans, _newColumnName);
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            AddColumn(connection, trans, _newColumnName, _identity);
            CopyColumn(connection, trans, _columnName, _newColumnName);
            return true;
        }

        public override string ToString()
        {
            return string.Format("Duplicate column: {0}.{1} to {2}", _tableName, _columnName, _newColumnName);
        }
    }
}
