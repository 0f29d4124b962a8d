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
        private string _file;
        private Guid _applicationId;

        public static SynchronizationDALManager Instance { get; } = new SynchronizationDALManager();

        /// <summary>
        /// A Guid for this installation, made once and kept in a file in BaseDatabaseDirectory;
        /// read from the file once for each folder.
        /// </summary>
        public Guid ApplicationId
        {
            get
            {
                string file = Path.Combine(BaseDB.BaseDatabaseDirectory, ApplicationIdFile);
                if (file != _file)
                {
                    if (!File.Exists(file))
                    {
                        File.WriteAllText(file, Guid.NewGuid().ToString());
                    }
                    _applicationId = Guid.Parse(File.ReadAllText(file));
                    _file = file;
                }
                return _applicationId;
            }
        }
    }
}
