// Stand-in for SQL Server Compact's SqlCeConnection, which no served package runs on Linux. It works
// over Mono's SQLite provider, so a .sdf file here is an SQLite file. "Data Source=" names the file;
// "Password=" is accepted and not used (the files here are not encrypted).
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection _connection = new SqliteConnection();
        private string _connectionString;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = value };
                object file;
                builder.TryGetValue("Data Source", out file);
                _connection.ConnectionString = "Data Source=" + file;
            }
        }

        public override string Database { get { return _connection.Database; } }
        public override string DataSource { get { return _connection.DataSource; } }
        public override string ServerVersion { get { return _connection.ServerVersion; } }
        public override ConnectionState State { get { return _connection.State; } }

        public override void Open()
        {
            _connection.Open();
        }

        public override void Close()
        {
            _connection.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            _connection.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return _connection.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand(this, _connection.CreateCommand());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _connection.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
