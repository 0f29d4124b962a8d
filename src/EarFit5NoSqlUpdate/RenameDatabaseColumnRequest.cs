using System;
using System.Data;

namespace EarFit5NoSqlUpdate
{
    /// <summary>
    /// Renames a column, when the old name is there and the new one is not: the new column holds
    /// the old one's values and the old one is dropped.
    /// </summary>
    class RenameDatabaseColumnRequest : DuplicateDatabaseColumnRequest
    {
        internal RenameDatabaseColumnRequest(string tableName, string columnName, string newColumnName, Type type,
            int width, bool identity) : base(tableName, columnName, newColumnName, type, width, identity)
        {
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            base.ProcessConversion(connection, trans);
            DropColumn(connection, trans, _columnName);
            return true;
        }

        public override string ToString()
        {
            return string.Format("Rename column: {0}.{1} to {2}", _tableName, _columnName, _newColumnName);
        }
    }
}
