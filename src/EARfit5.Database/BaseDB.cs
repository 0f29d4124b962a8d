using System.IO;

namespace EARfit5.Database
{
    /// <summary>
    /// Where the databases of this installation live, and how a database name becomes its legacy
    /// file.
    /// </summary>
    public static class BaseDB
    {
        /// <summary>
        /// Set by the converter program before any store is used.
        /// </summary>
        public static bool ConversionInProgress { get; set; }

        private static string _baseDatabaseDirectory;

        /// <summary>
        /// The database folder that every name and store is relative to, as a full path, so that
        /// a name made from it is rooted.
        /// </summary>
        public static string BaseDatabaseDirectory
        {
            get { return _baseDatabaseDirectory; }
            set { _baseDatabaseDirectory = Path.GetFullPath(value); }
        }

        /// <summary>
        /// The legacy file of a database name: the name in BaseDatabaseDirectory with the .sdf
        /// extension. A rooted name stays rooted, so the result may be passed in again.
        /// </summary>
        public static string CreateDatabaseName(string databaseName)
        {
            return Path.Combine(BaseDatabaseDirectory, Path.ChangeExtension(databaseName, ".sdf"));
        }

        /// <summary>
        /// Creates the folder when it is missing; true when it exists afterwards.
        /// </summary>
        public static bool CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
            return Directory.Exists(path);
        }
    }
}
