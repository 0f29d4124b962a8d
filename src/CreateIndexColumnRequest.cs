/*
 * Describes one index to add on a single table column as a conversion step: the precondition
 * passes only when DoesIndexExist reports no such index, the work is handed to CreateIndex, and
 * ToString shows the name MakeIndexName builds.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.Data.SqlClient;
using EF5.FileSecurity;

namespace EARfit5.ConvertSDFToNoSQL
{
    class CreateIndexColumnRequest : DatabaseChangeRequest
    {
        private readonly string _tableName;
        private readonly string _columnName;

        internal CreateIndexColumnRequest(string tableName, string columnName)
        {
            _tableName = tableName;
            _columnName = columnName;

        }
        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            // Negated so that an index already present makes the step not apply.
            return !DoesIndexExist(conn, trans, _tableName, _columnName);
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            return CreateIndex(connection, trans, _tableName, _columnName);

        }

        public override string ToString()
        {
            return string.Format("Create Index: '{0}'", MakeIndexName(_tableName, _columnName));
        }
    }
}
