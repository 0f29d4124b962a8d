using System.Data;
using System.Data.SqlServerCe;
using EARfit5.DatabaseConversionUtils;

namespace EARfit5.Database
{
    /// <summary>
    /// Hands out an open connection to one legacy database file.
    /// </summary>
    public class ConnectionPool
    {
        private readonly string _databaseFile;
        private SqlCeConnection _connection;

        public ConnectionPool(string databaseName)
        {
            _databaseFile = BaseDB.CreateDatabaseName(databaseName);
        }

        /// <summary>
        /// An open connection; a new one whenever the last was closed or disposed.
        /// </summary>
        public SqlCeConnection Connection
        {
            get
            {
                if (_connection == null || _connection.State != ConnectionState.Open)
                {
                    _connection = new SqlCeConnection(ConnectionStringMaker.ConnectionString(_databaseFile, ConnectionStringMaker.Password));
                    _connection.Open();
                }
                return _connection;
            }
        }

        public void Close()
        {
            if (_connection != null)
            {
                _connection.Close();
            }
        }
    }
}
