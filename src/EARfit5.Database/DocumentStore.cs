using System.Collections.Generic;
using System.IO;
using EARfit5.Models;
using LiteDB;

namespace EARfit5.Database
{
    /// <summary>
    /// A LiteDB database file in the store's folder: BaseDatabaseDirectory combined with
    /// DatabaseName less its extension (a rooted name is used as it is). The file is opened at
    /// first use; setting DatabaseName or Close releases it. Strings are stored as they are, empty
    /// or not.
    /// </summary>
    public abstract class DocumentStore
    {
        private readonly string _fileName;
        private string _databaseName;
        private LiteDatabase _database;
        private Stream _dataStream;
        private Stream _logStream;

        protected DocumentStore(string databaseName)
        {
            _databaseName = databaseName;
            _fileName = databaseName + ".db";
        }

        public string DatabaseName
        {
            get { return _databaseName; }
            set
            {
                Close();
                _databaseName = value;
            }
        }

        /// <summary>
        /// The store's file in its folder.
        /// </summary>
        private string FileName
        {
            get { return Path.Combine(BaseDB.BaseDatabaseDirectory, Path.ChangeExtension(_databaseName, null), _fileName); }
        }

        public void Close()
        {
            if (_database != null)
            {
                _database.Dispose();
                _dataStream.Dispose();
                _logStream.Dispose();
                _database = null;
            }
        }

        /// <summary>
        /// The open database, creating its folder and file when needed. The store opens the data
        /// file and LiteDB's log file beside it itself: under Mono, the separate read streams of
        /// LiteDB's own file handling read stale data once the log grows.
        /// </summary>
        protected LiteDatabase Database
        {
            get
            {
                if (_database == null)
                {
                    BaseDB.CreateDirectory(Path.GetDirectoryName(FileName));
                    _dataStream = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    _logStream = new FileStream(Path.ChangeExtension(FileName, null) + "-log.db", FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    _database = new LiteDatabase(_dataStream, new BsonMapper { EmptyStringToNull = false, TrimWhitespace = false }, _logStream);
                }
                return _database;
            }
        }

        /// <summary>
        /// The collection of T (by default named after T) for reading: null while the store has no
        /// file, so a read creates nothing.
        /// </summary>
        protected ILiteCollection<T> Read<T>(string name = null)
        {
            return _database == null && !File.Exists(FileName) ? null : Database.GetCollection<T>(name);
        }

        /// <summary>
        /// Stores each item in its model's collection, replacing the stored item with the same Id.
        /// An item whose Id is still the default is added under a new Id, which it keeps.
        /// </summary>
        protected void ListUpdate<T, K>(IEnumerable<T> list) where T : BaseModel<K>
        {
            ILiteCollection<T> collection = Database.GetCollection<T>();
            foreach (T item in list)
            {
                if (EqualityComparer<K>.Default.Equals(item.Id, default(K)))
                {
                    collection.Insert(item);
                }
                else
                {
                    collection.Upsert(item);
                }
            }
        }

        /// <summary>
        /// The newest stored version row, null when there is none.
        /// </summary>
        protected T GetVersion<T, K>() where T : BaseVersion<K>
        {
            ILiteCollection<T> versions = Read<T>();
            T newest = null;
            if (versions != null)
            {
                foreach (T version in versions.FindAll())
                {
                    if (newest == null || version.Major > newest.Major
                        || (version.Major == newest.Major && version.Minor > newest.Minor))
                    {
                        newest = version;
                    }
                }
            }
            return newest;
        }
    }
}
