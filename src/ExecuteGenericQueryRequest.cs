/*
 * Runs one caller-supplied SQL statement as a conversion step, without reading any result back.
 */
using EF5.FileSecurity;
using EF5.DataTables;
using System.Data;

namespace EARfit5.ConvertSDFToNoSQL
{
    class ExecuteGenericQueryRequest : DatabaseChangeRequest
    {
        private string _query;

        internal ExecuteGenericQueryRequest(string query)
        {
            _query = query;
        }
        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            // A null or empty query fails the precondition, so the statement is never run.
            return !string.IsNullOrEmpty(_query);
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            ExecuteNonQuery(connection, trans, _query);

            // Reports success once ExecuteNonQuery returns, without checking the affected row
            // count.
            return true;

        }

        public override string ToString()
        {
            return string.Format("Execute Query: '{0}'", _query);
        }
    }
}
