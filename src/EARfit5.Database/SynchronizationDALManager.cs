using System;
using System.IO;

namespace EARfit5.Database
{
    /// <summary>
    /// What the background synchronisation knows of this installation.
    /// </summary>
    public class SynchronizationDALManager
    {
        private const string ApplicationIdFile = "ApplicationId.txt";

        public static SynchronizationDALManager Instance { get; } = new SynchronizationDALManager();

        /// <summary>
        /// A Guid for this installation, made once and kept in a file in BaseDatabaseDirectory.
        /// </summary>
        public Guid ApplicationId
        {
            get
            {
                string file = Path.Combine(BaseDB.BaseDatabaseDirectory, ApplicationIdFile);
                if (!File.Exists(file))
                {
                    File.WriteAllText(file, Guid.NewGuid().ToString());
                }
                return Guid.Parse(File.ReadAllText(file));
            }
        }
    }
}
