/*
 * Adds a missing column, marked NULL or NOT NULL. When a default value is given, it also gets a
 * DEFAULT clause written as a literal, and every existing row is then set to that value through a
 * parameter. With no default there is neither a DEFAULT clause nor an UPDATE. Literal writes the
 * value in the invariant culture, so the clause reads the same whatever the machine's locale.
 */
using System;
using System.Data;
using System.Globalization;

namespace EarFit5NoSqlUpdate
{
    /// <summary>
    /// Adds a missing column; the existing rows hold the default value.
    /// </summary>
    class CreateDatabaseColumnRequestWithDefaultData : ColumnChangeRequest
    {
        private readonly object _defaultValue;
        private readonly bool _allowNull;

        internal CreateDatabaseColumnRequestWithDefaultData(string tableName, string columnName, Type type, int width,
            bool identity, object defaultValue, bool allowNull) : base(tableName, columnName, type, width, identity)
        {
            _defaultValue = defaultValue;
            _allowNull = allowNull;
        }

        internal override bool HasPreconditionBeenSatisfied(IDbConnection conn, IDbTransaction trans)
        {
            return !ColumnExists(conn, trans, _columnName);
        }

        internal override bool ProcessConversion(IDbConnection connection, IDbTransaction trans)
        {
            // Example: a default of 5 with allowNull false gives "DEFAULT 5 NOT NULL"; a default
            // of true with allowNull true gives "DEFAULT 1 NULL".
            string constraints = _allowNull ? "NULL" : "NOT NULL";
            if (_defaultValue != null)
            {
                constraints = "DEFAULT " + Literal(_defaultValue) + " " + constraints;
            }
            AddColumn(connection, trans, _columnName, _identity, constraints);
            if (_defaultValue != null)
            {
                // The UPDATE sets every row already in the table to the value, whether or not the
                // engine filled the new column from the DEFAULT clause. The value goes in as a
                // parameter, not as the literal.
                ExecuteNonQuery(connection, trans, string.Format("UPDATE {0} SET [{1}] = @value", Table, _columnName),
                    new[] { "@value" }, new[] { _defaultValue });
            }
            return true;
        }

        /// <summary>
        /// The default value as an invariant-culture SQL literal, for the column's DEFAULT clause.
        /// </summary>
        private static string Literal(object value)
        {
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            if (value is DateTime)
            {
                // Fractions of a second are left out of the DEFAULT literal, but the UPDATE
                // parameter still carries them.
                return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            }
            if (value is string)
            {
                // Single quotes are doubled, so it's becomes 'it''s'.
                return "'" + ((string)value).Replace("'", "''") + "'";
            }
            // The invariant culture keeps 1.5 as "1.5" and not "1,5".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return string.Format("Create column: {0}.{1} with default '{2}'", _tableName, _columnName, _defaultValue);
        }
    }
}
