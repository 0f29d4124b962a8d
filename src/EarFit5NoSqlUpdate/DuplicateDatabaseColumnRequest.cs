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
        private readonly Type _type;
        private readonly int _width;
        private readonly bool _identity;

        internal DuplicateDatabaseColumnRequest(string tableName, string columnName, string newColumnName, Type type,
            int width, bool identity) : base(tableName, columnName)
        {
            _newColumnName = newColumnName;
            _type = type;
            _width = width;
            _identity = identity;
        }

        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            return ColumnExists(conn, trans, _columnName) && !ColumnExists(conn, trans, _newColumnName);
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            AddColumn(connection, trans, _newColumnName, _type, _width, _identity);
            CopyColumn(connection, trans, _columnName, _newColumnName);
            return true;
        }

        public override string ToString()
        {
            return string.Format("Duplicate column: {0}.{1} to {2}", _tableName, _columnName, _newColumnName);
        }
    }
}
