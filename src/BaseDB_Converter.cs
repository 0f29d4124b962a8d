/*
 * Converts a legacy SQL Server Compact database file into a folder-based store that derived
 * classes write. ConvertDatabase does the work in order: it checks the version, loads the old file
 * into an EF5DataSet and copies any existing store into a temp folder. It then points DatabaseName
 * at that temp folder and lets the subclass write its models there. Last, it moves the old store
 * into a backup folder, renames temp to the original name and optionally moves the old file aside.
 * Helper methods run batched schema change requests in one transaction, read a version row, parse
 * number lists and handle DBNull. Logger calls fall back to the console or do nothing when no
 * logger is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;

using EF5.DataTables;
using EF5.FileSecurity;
using EARfit5.Database;

using EARfit5.DatabaseConversionUtils;

namespace EARfit5.ConvertSDFToNoSQL
{
    //--------------------------------------------------------------------------------------------------------------------------------

    public interface IAmConverterLogger
    {
        /// <summary>
        /// Receives a status line, with an optional count that defaults to 0.
        /// </summary>
        void SetStageStatusText(string message, int count = 0);
        void SetStageElementProgress(int count);
        void SetStageProgressLimits(int min, int max);
        void SetElementProgressLimits(int min, int max);
    }

    //--------------------------------------------------------------------------------------------------------------------------------

    public abstract class BaseDB_Converter
    {
        /// <summary>
        /// Folder names that ConvertDatabase combines with BaseDB.BaseDatabaseDirectory: the
        /// scratch store, the moved-aside legacy file, and the previous store.
        /// </summary>
        private const string temporaryDatabaseName = "temp";
        private const string backupSDFDirectory = "backupSDF";
        private const string backupDirectoryName = "backupDB";

        /// <summary>
        /// ConvertDatabase swaps this to the temp folder while converting and sets it back
        /// afterwards, so subclasses must resolve their storage path from it on each use.
        /// </summary>
        internal abstract String DatabaseName { get; set; }

        /// <summary>
        /// Called with an open pool on the legacy file before its data is loaded; the pool is
        /// closed right after the call.
        /// </summary>
        internal abstract void HandleVersionCheck(IAmConverterLogger logger, ConnectionPool connectionPool);
        /// <summary>
        /// Runs while DatabaseName names the temp folder, so everything it writes lands in the
        /// scratch store.
        /// </summary>
        internal abstract void ConvertDataSetToModels(IAmConverterLogger logger, EF5DataSet ds);
        /// <summary>
        /// Called after a successful conversion and before the temp folder is moved, so the
        /// subclass can let go of the temp store's files first.
        /// </summary>
        internal abstract void Close();

        /// <summary>
        /// Tries to rename the temp folder to the original path up to three times, waiting 10 ms
        /// after each failed try. It returns true on the first success. It stops early if the temp
        /// folder is gone, and in that case it returns false.
        /// </summary>
        private static bool MoveTempDbToOriginal(DirectoryInfo di, string origDatabaseName)
        {
            bool renameOk = false;
            int attemptCount = 0;
            string tempName = di.FullName;
            while (Directory.Exists(tempName) && attemptCount++ < 3)
            {
                try
                {
                    di.MoveTo(origDatabaseName);
                    renameOk = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(String.Format("Move ({0}-->{1}) Failed: '{2}'", tempName, origDatabaseName, ex));
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
                break;
            }
            return renameOk;
        }

        /// <summary>
        /// Returns true when there is no legacy file or when every step succeeds, and false at the
        /// first failing step after reporting that step's status text.
        /// </summary>
        protected bool ConvertDatabase<K>(IAmConverterLogger logger, bool backupSdf=true)
        {
            //-------------------------------------------------------------------------------------------------------------
            // Connect to current database

            string databaseFilename = EARfit5.Database.BaseDB.CreateDatabaseName(DatabaseName);
            // A missing legacy file means there is nothing to convert, and that counts as success.
            if (!File.Exists(databaseFilename))
            {
                SetStageStatusText(logger, Translate(logger, "Database file does not exist"));
                return true;
            }

            SetStageStatusText(logger, Translate(logger, "Opening database"));
            ConnectionPool connectionPool = new ConnectionPool(databaseFilename);
            HandleVersionCheck(logger, connectionPool);
            connectionPool.Close();

            //-------------------------------------------------------------------------------------------------------------
            // Load current database

            SetStageStatusText(logger, Translate(logger, "Loading current EARfit database"));
            EF5DataSet currentDataset = null;
            try
            {
                // Reads the whole legacy database into memory with the shared password, so later
                // steps no longer need the file open.
                currentDataset = ManageCompactSQLDatabase.LoadDataset(databaseFilename, ConnectionStringMaker.Password);
            }
            catch (Exception ex)
            {
                SetStageStatusText(logger, Translate(logger, "Database file could not be loaded") + ": " + ex.Message);
                return false;
            }

            // One stage step per table, for example 0..12 for a dataset with 12 tables.
            SetStageProgressLimits(logger, 0, currentDataset.Tables.Count);

            //-------------------------------------------------------------------------------------------------------------
            // Create filenames for new and old database.

            string origDatabaseName = DatabaseName;
            // Strips any extension, so a name such as "x.db" gives the folder name "x".
            string nameOnly = Path.ChangeExtension(origDatabaseName, null);

            string tempDatabaseName    = EF5FileSecurity.CombinePath(EARfit5.Database.BaseDB.BaseDatabaseDirectory, temporaryDatabaseName);
            string origDatabaseDirName = EF5FileSecurity.CombinePath(EARfit5.Database.BaseDB.BaseDatabaseDirectory, nameOnly);

            string backupDBDirectoryName    = EF5FileSecurity.CombinePath(EARfit5.Database.BaseDB.BaseDatabaseDirectory, backupDirectoryName);
            string backupDatabaseDBName = EF5FileSecurity.CombinePath(backupDBDirectoryName, nameOnly);

            DirectoryInfo origDi = new DirectoryInfo(origDatabaseDirName);
            DirectoryInfo tempDi = new DirectoryInfo(tempDatabaseName);

            //-------------------------------------------------------------------------------------------------------------
            // Make a copies of database already updated to prevent corruption.

            // Clear this database
            try
            {
                // Removes files left in temp by an earlier run when CreateDirectory returns true,
                // so the copies below do not collide with stale files.
                if (EARfit5.Database.BaseDB.CreateDirectory(tempDatabaseName))
                {
                    foreach (FileInfo fileInfo in tempDi.GetFiles())
                    {
                        fileInfo.Delete();
                    }
                }

                if (Directory.Exists(origDatabaseDirName))
                {
                    // Copy to new database then reopen new copy
                    foreach (FileInfo fi in origDi.GetFiles())
                    {
                        // Copies only top-level files, without overwrite, so the conversion starts
                        // from the current store's contents rather than an empty one.
                        fi.CopyTo(EF5FileSecurity.CombinePath(tempDatabaseName, fi.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                SetStageStatusText(logger, Translate(logger, "Temporary database file could not be created") + ": " + ex.Message);
                return false;
            }

            // Derived classes write to the folder named by DatabaseName, so pointing it at temp
            // keeps the live store unchanged until conversion succeeds. The original name is set
            // back after a successful move, or when the conversion or the backup of the old store
            // fails.
            DatabaseName = tempDatabaseName;
            try
            {
                // This step and the later backup step both set DatabaseName back to the original
                // name before returning false.
                ConvertDataSetToModels(logger, currentDataset);
                Close();
            }
            catch (Exception ex)
            {
                SetStageStatusText(logger, Translate(logger, "Database file could not be converted to internal models") + ": " + ex.Message);
                // Setting the name back also releases the temp store's files.
                DatabaseName = origDatabaseName;
                return false;
            }

            //-------------------------------------------------------------------------------------------------------------
            // Move old database to backup directory.

            try
            {
                // Only an existing store is backed up; on a first conversion there is nothing to
                // move.
                if (origDi.Exists)
                {
                    // A previous backup is cleared file by file before Directory.Delete, which
                    // removes only empty folders.
                    if (Directory.Exists(backupDatabaseDBName))
                    {
                        foreach (string filename in Directory.GetFiles(backupDatabaseDBName))
                        {
                            File.Delete(filename);
                        }
                        Directory.Delete(backupDatabaseDBName);
                    }

                    EARfit5.Database.BaseDB.CreateDirectory(backupDBDirectoryName);
                    // Moving the store away frees its path for the rename of temp below.
                    Directory.Move(origDatabaseDirName, backupDatabaseDBName);
                }
            }
            catch (Exception ex)
            {
                SetStageStatusText(logger, Translate(logger, "Database file could not be backed up") + ": " + ex.Message);
                DatabaseName = origDatabaseName;
                return false;
            }

            //-------------------------------------------------------------------------------------------------------------
            // Rename our new database to correct filename and delete old database.

            try
            {
                // The target is the path the store was just moved away from.
                if (!MoveTempDbToOriginal(tempDi, origDi.FullName))
                {
                    SetStageStatusText(logger, Translate(logger, "Database temporary file could not be renamed to original"));
                    return false;
                }
                // DatabaseName is restored only after the rename succeeds; a later step builds a
                // file path from it.
                DatabaseName = origDatabaseName;
            }
            catch (Exception ex)
            {
                SetStageStatusText(logger, Translate(logger, "Database temporary file could not be renamed to original") + ": " + ex.Message);
                return false;
            }

            if (backupSdf)
            {
                try
                {
                    String backupSdfDirName = EF5FileSecurity.CombinePath(EARfit5.Database.BaseDB.BaseDatabaseDirectory, backupSDFDirectory);
                    // Uses the restored DatabaseName, so the moved file keeps the database's own
                    // name inside the backupSDF folder.
                    String backupSdfFileName = EF5FileSecurity.CombinePath(backupSdfDirName, DatabaseName);

                    // The legacy file may have a sibling with the ".old" extension, which moves
                    // along with it.
                    String sourceOldFile = Path.ChangeExtension(databaseFilename, ".old");
                    String destOldFile = Path.ChangeExtension(backupSdfFileName, ".old");

                    EARfit5.Database.BaseDB.CreateDirectory(backupSdfDirName);
                    if (File.Exists(backupSdfFileName))
                    {
                        File.Delete(backupSdfFileName);
                    }

                    if (File.Exists(databaseFilename))
                    {
                        // Earlier copies at the destination are deleted first because File.Move
                        // fails if the target exists.
                        File.Move(databaseFilename, backupSdfFileName);
                        EF5FileSecurity.AddFileSecurityAllUsers(backupSdfFileName);
                    }
                    if (File.Exists(destOldFile))
                    {
                        File.Delete(destOldFile);
                    }

                    if (File.Exists(sourceOldFile))
                    {
                        File.Move(sourceOldFile, destOldFile);
                        EF5FileSecurity.AddFileSecurityAllUsers(destOldFile);
                    }
                }
                catch (Exception ex)
                {
                    SetStageStatusText(logger, Translate(logger, "Database file could not be backed up") + ": " + ex.Message);
                    return false;
                }
            }

            //-------------------------------------------------------------------------------------------------------------

            if ((new DirectoryInfo(tempDatabaseName)).Exists)
            {
                // A temp folder still present at this point means the rename did not take effect,
                // even though no step reported an error.
                SetStageStatusText(logger, Translate(logger, "Failed to move temporary database after conversion"));
                return false;
            }

            return true;
        }

        //------------------------------------------------------------------------------------------------------------------------------------

        protected bool ProcessDatabaseChangeRequests(DatabaseChangeRequest[] databaseUpdates, IDbConnection connection, String schemaName)
        {
            // Sets a static field, so every change request in this batch, and any later batch,
            // builds its SQL with this schema name.
            DatabaseChangeRequest.SchemaName = schemaName;
            // All requests share one transaction, so the batch is applied as a whole or not at
            // all.
            IDbTransaction transaction = connection.BeginTransaction();

            bool allSuccess = true;
            foreach (DatabaseChangeRequest d in databaseUpdates)
            {
                try
                {
                    // A request whose precondition does not hold is skipped rather than treated as
                    // a failure.
                    if (!d.HasPreconditionBeenSatisfied(connection, transaction))
                    {
                        continue;
                    }

                    bool success = d.ProcessConversion(connection, transaction);

                    if (!success)
                    {
                        allSuccess = false;
                        // The first failure stops the loop, and requests after it are never tried.
                        break;
                    }
                }
                catch (Exception e)
                {
                    String message = "Failed to update database '" + d.ToString() + "' because " + e.Message;
                    SendClientNonFatalError(message);

                    allSuccess = false;
                    break;
                }
            }

            if (allSuccess)
            {
                // An empty array commits an empty transaction and returns true.
                transaction.Commit();
            }
            else
            {
                transaction.Rollback();
            }
            return allSuccess;
        }

        protected void GetVersion_TblVersion<K>(EARfit5.Models.BaseVersion<K> version, string tableName)
        {
            // The table name is formatted straight into the SQL text. It must match this pattern:
            // letters, digits, underscores and dots, not starting with a digit. Anything else, or
            // null, returns without a query.
            if (tableName == null || !Regex.IsMatch(tableName, @"^[A-Za-z_][A-Za-z0-9_.]*$"))
            {
                return;
            }

            // Only the row with ID 1 is read.
            string sqlCmd = String.Format("SELECT Major, Minor, Notes FROM {0} Where ID = 1", tableName);
            ConnectionPool pool = new ConnectionPool(DatabaseName);
            using (IDbConnection connection = pool.Connection)
            {
                IDbCommand opCommand = connection.CreateCommand();
                opCommand.CommandType = CommandType.Text;
                opCommand.CommandText = sqlCmd;
                IDataReader reader = null;
                try
                {
                    // Any error while reading is caught, and version keeps whatever fields were
                    // assigned before the error.
                    reader = opCommand.ExecuteReader();
                    if (reader.Read())
                    {
                        version.LastSyncDate = DateTime.MinValue;
                        // The casts unbox, so Major and Minor must be stored as 32-bit integers
                        // and Notes as a non-null string; otherwise the cast throws and the catch
                        // below takes it.
                        version.Major = (Int32)reader["Major"];
                        version.Minor = (Int32)reader["Minor"];
                        version.Notes = (String)reader["Notes"];
                    }
                }
                catch { }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    reader = null;
                }
                if (version == null)
                {
                    version.Major = 1;
                    version.Minor = 1;
                    version.Notes = "EF5 Initial Release";
                }
            }
        }

        /// <summary>
        /// Parses comma-separated numbers with en-US formatting, so "1.5,2,3" gives [1.5, 2.0, 3.0]
        /// whatever the thread culture is. A null or empty string gives null. An empty or
        /// non-numeric item, as in "1,,2", throws FormatException.
        /// </summary>
        protected double[] ConvertStringToVector(string val)
        {
            if (!String.IsNullOrEmpty(val))
            {
                String[] split = val.Split(',');
                double[] h = new double[split.Length];
                NumberFormatInfo nfi = System.Globalization.CultureInfo.GetCultureInfo("en-US").NumberFormat;
                for (int i = 0; i < split.Length; i++)
                {
                    h[i] = Convert.ToDouble(split[i], nfi);
                }
                return h;
            }
            else
            {
                return null;
            }
        }

        //--------------------------------------------------------------------------------------------------------------------------

        protected T HandleNull<T>(object val)
        {
            // Maps DBNull to default(T), so HandleNull<int> gives 0 and HandleNull<string> gives
            // null. Other values are cast directly, so a boxed long asked for as int throws
            // InvalidCastException.
            object obj = val;
            if (val == DBNull.Value)
            {
                obj = default(T);
            }
            return (T)obj;
        }

        //--------------------------------------------------------------------------------------------------------------------------

        protected void SendDatabaseUpdateNotification(string message)
        {

        }

        protected void SendClientFatalError(string message)
        {

        }

        protected void SendClientNonFatalError(string message)
        {

        }

        /// <summary>
        /// Without a logger the message goes to the console, so the conversion can run without a
        /// UI.
        /// </summary>
        protected void SetStageStatusText(IAmConverterLogger logger, string message, int count=0)
        {
            if (logger != null)
            {
                logger.SetStageStatusText(message, count);
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Translation happens only when a logger is present; without one the key text is returned
        /// as is.
        /// </summary>
        protected String Translate(IAmConverterLogger logger, string message)
        {
            if (logger != null)
            {
                return EARfit5.Database.LanguageDB.Instance.GetValue(message);
            }
            else
            {
                return message;
            }
        }

        /// <summary>
        /// The progress helpers below do nothing when no logger is given.
        /// </summary>
        protected void SetStageProgressLimits(IAmConverterLogger logger, int min, int max)
        {
            if (logger != null)
            {
                logger.SetStageProgressLimits(min, max);
            }
        }

        protected void SetElementProgressLimits(IAmConverterLogger logger, int min, int max)
        {
            if (logger != null)
            {
                logger.SetElementProgressLimits(min, max);
            }
        }

        protected void SetStageElementProgress(IAmConverterLogger logger, int count)
        {
            if (logger != null)
            {
                logger.SetStageElementProgress(count);
            }
        }

       
    }
}
