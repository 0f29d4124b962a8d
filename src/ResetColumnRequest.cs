/*
 * Sets one column of every row in a table to a fixed value as a conversion step, guarded by a
 * results-version check. The precondition defers to CompareResultsVersion with the stored major
 * and minor numbers. The update has no WHERE clause and passes the value as a parameter.
 */
using System;
using EF5.FileSecurity;
using System.Data;
using System.Data.SqlServerCe;
using System.Data.SqlClient;

namespace EARfit5.ConvertSDFToNoSQL
{
    class ResetColumnRequest : DatabaseChangeRequest
    {
        private readonly int _versionMajor;
        private readonly int _versionMinor;
        private readonly string _tableName;
        private readonly string _columnName;
        private readonly object _defaultValue;

        internal ResetColumnRequest(int versionMajor, int versionMinor, string tableName, string columnName,
            object defaultValue)
        {
            _versionMajor = versionMajor;
            _versionMinor = versionMinor;
            _tableName = tableName;
            _columnName = columnName;
            _defaultValue = defaultValue;

        }
        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            return CompareResultsVersion(conn, trans, _versionMajor, _versionMinor);
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            string commandText = string.Format("UPDATE [{0}] SET [{1}] = @default_value",
                _tableName, _columnName);

            IDbCommand cmd = connection.CreateCommand();
            cmd.CommandText = commandText;
            cmd.Transaction = trans;
            IDbDataParameter param = cmd.CreateParameter();
            param.ParameterName = "@default_value";
            cmd.Parameters.Add(param);
            // A null default is sent as DBNull.Value, because an ADO.NET parameter whose Value is
            // null counts as not supplied.
            param.Value = _defaultValue ?? DBNull.Value;

            try
            {
                // Any failure is swallowed and the method still returns true, so this step never
                // stops the conversion. The command is disposed either way.
                cmd.ExecuteNonQuery();
            }
            catch
            {
                //Blank as we just want to do as much as possible, all errors checked later.
            }
            finally
            {
                cmd.Dispose();
            }
                
            return true;
            
        }

        public override string ToString()
        {
            // A null default prints as empty quotes ''.
            return string.Format("Reset column to default: {0}.{1} to '{2}'", _tableName,_columnName, _defaultValue);
        }
    }
}
