/*
 * Copies values from one table into another as a conversion step. Each UpdateMapping names a
 * source and a target table, with a key column and a value column in each. ProcessConversion reads
 * the key and value of every source row and writes that value into each target row whose key
 * matches. Mappings run in array order, each with its own select and per-row updates, all on the
 * caller's connection and transaction.
 */
using System;
using System.Text;
using EF5.FileSecurity;
using EF5.DataTables;
using System.Data;

namespace EARfit5.ConvertSDFToNoSQL
{
    class UpdateMapping
    {
        internal String FromTableName;
        internal String ToTableName;

        internal String FromMappingColumn;
        internal String ToMappingColumn;

        internal String FromOutputColumn;
        internal String ToOutputColumn;

        public override string ToString()
        {
            // Reads as target <- source, e.g. [B].[label] <-- [A].[name] WHEN [B].[aid] ==
            // [A].[id].
            return string.Format("[{1}].[{5}] <-- [{0}].[{4}] WHEN [{1}].[{3}] == [{0}].[{2}]",
                FromTableName, ToTableName,FromMappingColumn, ToMappingColumn, FromOutputColumn, ToOutputColumn);
        }
    }

    class ExecuteGenericMappingRequest : DatabaseChangeRequest
    {
        private UpdateMapping[] _mappings;

        internal ExecuteGenericMappingRequest(UpdateMapping[] mappings)
        {
            _mappings = mappings;
        }
        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            return true;
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {

            // A null array means there is nothing to do, and it still counts as success.
            if (_mappings == null) return true;
            foreach (UpdateMapping  mapping in _mappings)
            {
                // SchemaName is placed directly before the bracketed table name. The column order
                // here, key then value, must match the parameter order below.
                string selectQuery = string.Format("SELECT [{2}], [{3}] FROM {0}[{1}]", DatabaseChangeRequest.SchemaName,
                    mapping.FromTableName, mapping.FromMappingColumn, mapping.FromOutputColumn);
                EF5DataRowCollection fromRows = ExecuteQuery(connection, trans, selectQuery).Rows;

                foreach (EF5DataRow row in fromRows)
                {

                    string rawUpdateQuery = string.Format("UPDATE {0}[{1}] SET [{3}] = @{3} WHERE [{2}]=@{2}",
                            DatabaseChangeRequest.SchemaName, mapping.ToTableName, mapping.ToMappingColumn, mapping.ToOutputColumn);

                    // Values are paired with names by position, because ItemArray holds [key,
                    // value] from the select. With the example above, source row (5, "x") makes
                    // the update set label to "x" where aid = 5.
                    string[] parameters = { "@" + mapping.ToMappingColumn, "@" + mapping.ToOutputColumn };

                    ExecuteNonQuery(connection, trans, rawUpdateQuery, parameters, row.ItemArray);
                    
                }
            }
            return true;
        }

        private string FindQuotedString(object val)
        {
            string retval = string.Empty;
            if (val != null)
            {
                if (val is string || val is DateTime || val is Guid)
                {
                    return "'";
                }
            }
            return retval;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (_mappings != null)
            {
                foreach (UpdateMapping item in _mappings)
                {
                    sb.AppendLine(item.ToString());
                }
            }
            else
            {
                sb.AppendLine("No mappings given.");
            }

            return string.Format("Execute Mapping: '{0}'", sb.ToString());
        }

    }
}
