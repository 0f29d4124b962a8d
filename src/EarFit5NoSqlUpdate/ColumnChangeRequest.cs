using System;
using System.Collections.Generic;
using System.Data;
using EARfit5.ConvertSDFToNoSQL;

namespace EarFit5NoSqlUpdate
{
    /// <summary>
    /// A change to one column of one table. SQL Server Compact renames no column and changes few
    /// types in place, so the requests go by adding a column, copying and dropping.
    /// </summary>
    abstract class ColumnChangeRequest : DatabaseChangeRequest
    {
        private static readonly Dictionary<Type, string> SqlTypes = new Dictionary<Type, string>
        {
            { typeof(string), "nvarchar" },
            { typeof(double), "float" },
            { typeof(int), "int" },
            { typeof(bool), "bit" },
            { typeof(byte), "tinyint" },
            { typeof(DateTime), "datetime" },
            { typeof(Guid), "uniqueidentifier" },
        };

        protected readonly string _tableName;
        protected readonly string _columnName;
        protected readonly Type _type;
        protected readonly int _width;
        protected readonly bool _identity;

        /// <summary>
        /// The type, width and identity are those of the column that the request adds.
        /// </summary>
        protected ColumnChangeRequest(string tableName, string columnName, Type type = null, int width = 0, bool identity = false)
        {
            _tableName = tableName;
            _columnName = columnName;
            _type = type;
            _width = width;
            _identity = identity;
        }

        protected string Table
        {
            get { return SchemaName + "[" + _tableName + "]"; }
        }

        protected bool ColumnExists(IDbConnection conn, IDbTransaction trans, string columnName)
        {
            return DoesColumnExist(conn, trans, _tableName, columnName);
        }

        /// <summary>
        /// Adds a column of the request's SQL type (nvarchar(width) for a string), IDENTITY for an
        /// identity column, then the given constraints.
        /// </summary>
        protected void AddColumn(IDbConnection conn, IDbTransaction trans, string columnName, bool identity, string constraints = "NULL")
        {
            string sqlType = SqlTypes[_type] + (_type == typeof(string) ? "(" + _width + ")" : string.Empty);
            ExecuteNonQuery(conn, trans, string.Format("ALTER TABLE {0} ADD [{1}] {2}{3} {4}",
                Table, columnName, sqlType, identity ? " IDENTITY(1,1)" : string.Empty, constraints));
        }

        protected void CopyColumn(IDbConnection conn, IDbTransaction trans, string fromColumn, string toColumn)
        {
            ExecuteNonQuery(conn, trans, string.Format("UPDATE {0} SET [{1}] = [{2}]", Table, toColumn, fromColumn));
        }

        protected void DropColumn(IDbConnection conn, IDbTransaction trans, string columnName)
        {
            ExecuteNonQuery(conn, trans, string.Format("ALTER TABLE {0} DROP COLUMN [{1}]", Table, columnName));
        }
    }
}
