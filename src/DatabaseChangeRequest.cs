/*
 * Gives upgrade steps shared helpers that run SQL on the caller's connection, inside the caller's
 * transaction. Every statement goes through CreateCommand, which binds parameters and attaches the
 * transaction. ExecuteQuery reads rows into an EF5DataTable, ExecuteNonQuery returns the driver's
 * count, and Exists turns a COUNT(*) scalar into a bool for the column, index and version checks.
 * The static SchemaName, shared by every request, is put in front of table names in the index and
 * version SQL.
 */
using System;
using System.Data;
using EARfit5.DatabaseConversionUtils;
using EF5.DataTables;

namespace EARfit5.ConvertSDFToNoSQL
{
    /// <summary>
    /// One step of a legacy database upgrade: it runs only when its precondition holds, and all
    /// steps of a batch share one transaction.
    /// </summary>
    public abstract class DatabaseChangeRequest
    {
        /// <summary>
        /// Put in front of each table name in the requests' SQL; empty, or ending in its own
        /// separator, such as "dbo.".
        /// </summary>
        public static string SchemaName { get; set; }

        internal abstract bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans);

        internal abstract bool ProcessConversion(IDbConnection connection, IDbTransaction trans);

        private static IDbCommand CreateCommand(IDbConnection conn, IDbTransaction trans, string sql, string[] names, object[] values)
        {
            IDbCommand command = conn.CreateCommand();
            command.CommandText = sql;
            // Attaching the transaction puts the statement in the batch's shared transaction, so
            // rolling the transaction back also undoes this statement.
            command.Transaction = trans;
            // Names and values are paired by index, so values needs at least as many entries as
            // names.
            for (int i = 0; i < names.Length; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = names[i];
                // A null value becomes DBNull.Value, so the parameter carries SQL NULL.
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        protected static EF5DataTable ExecuteQuery(IDbConnection conn, IDbTransaction trans, string sql)
        {
            using (IDbCommand command = CreateCommand(conn, trans, sql, new string[0], new object[0]))
            {
                // ReadTable reads to the end of the reader while the command is still alive, so
                // the returned table does not depend on the command after it is disposed.
                return new EF5DataTable(ManageCompactSQLDatabase.ReadTable(command, "Query"));
            }
        }

        protected static int ExecuteNonQuery(IDbConnection conn, IDbTransaction trans, string sql)
        {
            return ExecuteNonQuery(conn, trans, sql, new string[0], new object[0]);
        }

        /// <summary>
        /// Runs the statement with values[i] bound to the parameter names[i].
        /// </summary>
        protected static int ExecuteNonQuery(IDbConnection conn, IDbTransaction trans, string sql, string[] names, object[] values)
        {
            using (IDbCommand command = CreateCommand(conn, trans, sql, names, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        private static bool Exists(IDbConnection conn, IDbTransaction trans, string sql, string[] names, object[] values)
        {
            using (IDbCommand command = CreateCommand(conn, trans, sql, names, values))
            {
                // Any count above zero means a match; for example, a COUNT(*) of 2 gives true and
                // 0 gives false.
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        protected static bool DoesColumnExist(IDbConnection conn, IDbTransaction trans, string tableName, string columnName)
        {
            return Exists(conn, trans,
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table AND COLUMN_NAME = @column",
                new[] { "@table", "@column" }, new object[] { tableName, columnName });
        }

        /// <summary>
        /// True when the column of the table has an index.
        /// </summary>
        protected static bool DoesIndexExist(IDbConnection conn, IDbTransaction trans, string tableName, string columnName)
        {
            // The match is on table and column only, so an index on that column counts whatever
            // its name is.
            return Exists(conn, trans,
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.INDEXES WHERE TABLE_NAME = @table AND COLUMN_NAME = @column",
                new[] { "@table", "@column" }, new object[] { tableName, columnName });
        }

        protected static bool CreateIndex(IDbConnection conn, IDbTransaction trans, string tableName, string columnName)
        {
            // For example, SchemaName "dbo.", table Tbl_Session and column Guid give CREATE INDEX
            // [IX_Tbl_Session_Guid] ON dbo.[Tbl_Session] ([Guid]). A failing statement throws from
            // ExecuteNonQuery, so the method returns true only when the statement ran.
            ExecuteNonQuery(conn, trans, string.Format("CREATE INDEX [{0}] ON {1}[{2}] ([{3}])",
                MakeIndexName(tableName, columnName), SchemaName, tableName, columnName));
            return true;
        }

        protected static string MakeIndexName(string tableName, string columnName)
        {
            return "IX_" + tableName + "_" + columnName;
        }

        /// <summary>
        /// True when Tbl_VersionResults holds the given major and minor version.
        /// </summary>
        protected static bool CompareResultsVersion(IDbConnection conn, IDbTransaction trans, int major, int minor)
        {
            // The schema prefix is formatted into the text, while major and minor are bound as
            // parameters.
            return Exists(conn, trans,
                string.Format("SELECT COUNT(*) FROM {0}[Tbl_VersionResults] WHERE [Major] = @major AND [Minor] = @minor", SchemaName),
                new[] { "@major", "@minor" }, new object[] { major, minor });
        }
    }
}
