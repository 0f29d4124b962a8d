using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EARfit5.Database;
using LiteDB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConvertSDFToNoSQL.Tests
{
    /// <summary>
    /// A new database folder for each test, fixtures written through the stand-in, the program
    /// run as a process, and the stores read back.
    /// </summary>
    public abstract class Fixture : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "sdf-tests", Guid.NewGuid().ToString("N"));

        protected Fixture()
        {
            Directory.CreateDirectory(Folder);
            UseFolder(Folder);
        }

        /// <summary>
        /// Points the program's static state at the folder, with the stores at their defaults.
        /// </summary>
        protected static void UseFolder(string folder)
        {
            BaseDB.BaseDatabaseDirectory = folder;
            ProductsDB.Instance.DatabaseName = "Products";
            ResultsDB.Instance.DatabaseName = "Results";
            LanguageDB.Instance.DatabaseName = "Languages";
            Environment.ExitCode = 0;
        }

        public void Dispose()
        {
            UseFolder(Folder);
            Directory.Delete(Folder, true);
        }

        protected string PathOf(params string[] parts)
        {
            return Path.Combine(new[] { Folder }.Concat(parts).ToArray());
        }

        /// <summary>
        /// The SQL of a data file, its {0} and {1} replaced by the first ID and the next.
        /// </summary>
        protected static string DataSql(string dataFile, int firstId = 1)
        {
            return string.Format(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", dataFile)), firstId, firstId + 1);
        }

        /// <summary>
        /// Writes a data file's SQL into a .sdf file of the folder, then runs the extra statements.
        /// </summary>
        protected void WriteSdf(string name, string dataFile, params string[] statements)
        {
            Sql(PathOf(name), new[] { DataSql(dataFile) }.Concat(statements).ToArray());
        }

        protected static void Sql(string file, params string[] statements)
        {
            using (SqlCeConnection connection = new SqlCeConnection("Data Source=" + file))
            {
                connection.Open();
                foreach (string statement in statements)
                {
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = statement;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Starts a command with the arguments, what it prints to be read.
        /// </summary>
        protected static Process Start(string command, params string[] arguments)
        {
            return Process.Start(new ProcessStartInfo(command, string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
        }

        /// <summary>
        /// Runs the built program with the arguments; gives its exit code and what it printed.
        /// </summary>
        protected static int Run(out string output, params string[] arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConvertSDFToNoSQL.exe");
            using (Process process = Start("mono", new[] { exe }.Concat(arguments).ToArray()))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Every item of a model's collection in the store of the folder's subfolder.
        /// </summary>
        protected List<T> Stored<T>(string store, string subfolder = null)
        {
            string file = PathOf(subfolder ?? store, store + ".db");
            using (LiteDatabase database = new LiteDatabase(new ConnectionString { Filename = file, ReadOnly = true }))
            {
                return database.GetCollection<T>().FindAll().ToList();
            }
        }
    }
}
