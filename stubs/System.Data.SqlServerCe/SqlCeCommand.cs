// Stand-in for SQL Server Compact's SqlCeCommand (see SqlCeConnection.cs). SQL Server Compact keeps
// its catalog in INFORMATION_SCHEMA.TABLES, .COLUMNS and .INDEXES; a command answers those three
// from SQLite's own catalog, and sends every other statement to SQLite as it is.
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Unlike the public class, this one is internal and can only be made through
    /// SqlCeConnection.CreateCommand; there are no public constructors.
    /// </summary>
    internal sealed class SqlCeCommand : DbCommand
    {
        private const string Tables =
            "(SELECT name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master " +
            "WHERE type = 'table' AND name NOT LIKE 'sqlite_%')";
        /// <summary>
        /// This COLUMNS view has only TABLE_NAME and COLUMN_NAME. SQL Server Compact's view also
        /// has DATA_TYPE, CHARACTER_MAXIMUM_LENGTH and more, so a query that asks for those fails
        /// in this stub.
        /// </summary>
        private const string Columns =
            "(SELECT t.name AS TABLE_NAME, c.name AS COLUMN_NAME FROM sqlite_master t JOIN pragma_table_info(t.name) c " +
            "WHERE t.type = 'table' AND t.name NOT LIKE 'sqlite_%')";
        private const string Indexes =
            "(SELECT t.name AS TABLE_NAME, i.name AS INDEX_NAME, c.name AS COLUMN_NAME " +
            "FROM sqlite_master t JOIN pragma_index_list(t.name) i JOIN pragma_index_info(i.name) c " +
            "WHERE t.type = 'table' AND t.name NOT LIKE 'sqlite_%')";
        private static readonly Regex Catalog =
            new Regex(@"\bINFORMATION_SCHEMA\.(TABLES|COLUMNS|INDEXES)\b", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _command;
        private DbConnection _connection;
        private string _commandText;

        internal SqlCeCommand(DbConnection connection, SqliteCommand command)
        {
            _connection = connection;
            _command = command;
        }

        public override string CommandText
        {
            get { return _commandText; }
            set
            {
                _commandText = value;
                _command.CommandText = value == null ? null : Catalog.Replace(value, m => CatalogView(m.Groups[1].Value));
            }
        }

        private static string CatalogView(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "TABLES": return Tables;
                case "COLUMNS": return Columns;
                default: return Indexes;
            }
        }

        public override int CommandTimeout
        {
            get { return _command.CommandTimeout; }
            set { _command.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return _command.CommandType; }
            set { _command.CommandType = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return _command.DesignTimeVisible; }
            set { _command.DesignTimeVisible = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return _command.UpdatedRowSource; }
            set { _command.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _command.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _command.Transaction; }
            set { _command.Transaction = (SqliteTransaction)value; }
        }

        public override void Cancel()
        {
            _command.Cancel();
        }

        public override int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return _command.ExecuteScalar();
        }

        public override void Prepare()
        {
            _command.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            return _command.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return _command.ExecuteReader(behavior);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _command.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
