using System.Configuration;

namespace EARfit5.DatabaseConversionUtils
{
    /// <summary>
    /// Makes the connection strings of the legacy database files.
    /// </summary>
    public static class ConnectionStringMaker
    {
        /// <summary>
        /// The legacy files' password, from the "Password" setting of the program's App.config
        /// appSettings; empty when it is not set.
        /// </summary>
        public static string Password
        {
            get { return ConfigurationManager.AppSettings["Password"] ?? string.Empty; }
        }

        public static string ConnectionString(string databaseFile, string password)
        {
            return "Data Source=" + databaseFile + ";Password=" + password;
        }
    }
}
