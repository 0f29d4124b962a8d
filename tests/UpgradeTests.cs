/*
 * Tests the upgrade of an older results file before it is converted, and the batch of change
 * requests that performs such upgrades. The first test converts a version-15 file. It checks that
 * the untouched original is kept as backupSDF/Results.old and that the upgraded file is backed up
 * as well. It also checks that fields added by the upgrade carry defaults. The other tests create
 * a small table T in T.sdf and run a batch of DatabaseChangeRequest objects through
 * BaseDB_Converter's non-public ProcessDatabaseChangeRequests by reflection. They then read the
 * table back to check each request's effect, each precondition on a second pass, and that one
 * failing request rolls the whole batch back.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Reflection;
using EARfit5.ConvertSDFToNoSQL;
using EARfit5.DatabaseConversionUtils;
using EARfit5.Models;
using EarFit5NoSqlUpdate;
using Xunit;

namespace ConvertSDFToNoSQL.Tests
{
    public class UpgradeTests : Fixture
    {
        /// <summary>
        /// The smallest SQL Server datetime, expected where the upgrade fills the left microphone's
        /// calibration date.
        /// </summary>
        private static readonly DateTime MinSQLTimeUtc = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void UpgradesAnOlderResultsFileBeforeConvertingIt()
        {
            WriteSdf("Results.sdf", "Results15.sql");
            byte[] before = File.ReadAllBytes(PathOf("Results.sdf"));
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.True(new ResultsDB_Converter().ConvertResultsDatabase(null));
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("Results database will be updated from ", output.ToString());
            // Results.old holds the file as it was before the upgrade, byte for byte, next to the
            // Results backup of the upgraded file.
            Assert.Equal(before, File.ReadAllBytes(PathOf("backupSDF", "Results.old")));
            Assert.True(File.Exists(PathOf("backupSDF", "Results")));
            Assert.False(File.Exists(PathOf("Results.old")));

            Microphone left = Stored<Microphone>("Results").Single(m => m.MicrophoneSN == "MIC-L");
            Assert.Equal(new[] { 1 }, left.Baselines.Select(b => b.Frequency));
            // The single baseline has Baseline and Calibration both equal to 0.5.
            Assert.Equal(new[] { 0.5, 0.5 }, new[] { left.Baselines[0].Baseline, left.Baselines[0].Calibration });
            Assert.Equal(new[] { 13.1, 13.1 }, new[] { left.Measurements[0].ReferenceMicrophoneSensitivity,
                left.Measurements[0].MeasurementMicrophoneSensitivity });

            Session session = Stored<Session>("Results").Single();
            Assert.Equal(new object[] { "MIC-L", "MIC-R", 13.1, 12.5, MinSQLTimeUtc, "SPK-B", new DateTime(2010, 1, 1) },
                new object[] { session.LeftMicrophoneSerialNumber, session.RightMicrophoneSerialNumber,
                session.LeftMicrophoneReferenceSensitivity, session.RightMicrophoneMeasurementSensitivity,
                session.LeftMicrophoneCalibrationDate.ToUniversalTime(), session.PCBSerialNumber,
                session.PCBInspectionDate.ToUniversalTime() });

            Assert.Equal(new[] { (FitTestStatus)0, (FitTestStatus)1 },
                Stored<FitTest>("Results").OrderBy(f => f.Exposure).Select(f => f.ResultStatus).ToArray());
            Assert.Equal("D2", Stored<Speaker>("Results").Single(s => s.SpeakerSN == "SPK-B").SpeakerHistoryList.Single().DSP_FirmwareVersion);
            Company company = Stored<Company>("Results").First();
            // The upgraded company gets 80 and 0 as exposure limits and the default labels.
            Assert.Equal(new object[] { 80.0, 0.0, "Employee ID", "Section", "Function" }, new object[] { company.MaxAttenuatedExposure,
                company.MinAttenuatedExposure, company.EmployeeIDLabel, company.EmployeeSectionLabel, company.EmployeeFunctionLabel });
        }

        /// <summary>
        /// Runs the batch through ProcessDatabaseChangeRequests on the test table's file.
        /// </summary>
        private bool Process(params DatabaseChangeRequest[] batch)
        {
            MethodInfo process = typeof(BaseDB_Converter).GetMethod("ProcessDatabaseChangeRequests", BindingFlags.Instance | BindingFlags.NonPublic);
            using (SqlCeConnection connection = new SqlCeConnection("Data Source=" + PathOf("T.sdf")))
            {
                connection.Open();
                // The connection is closed once the batch returns, so Table reads through a fresh
                // connection.
                return (bool)process.Invoke(new ResultsDB_Converter(), new object[] { batch, connection, "" });
            }
        }

        private DataTable Table()
        {
            using (SqlCeConnection connection = new SqlCeConnection("Data Source=" + PathOf("T.sdf")))
            {
                connection.Open();
                IDbCommand command = connection.CreateCommand();
                command.CommandText = "SELECT * FROM T ORDER BY K";
                return ManageCompactSQLDatabase.ReadTable(command, "T");
            }
        }

        private static object[] Column(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(r => r[column]).ToArray();
        }

        private void WriteTable()
        {
            // Two rows: K=1 with A=1.5, B=1, S='x', and K=2 with A=2.5, B=0, S='yy'.
            Sql(PathOf("T.sdf"), "CREATE TABLE T (K int, A real, B bit, S nvarchar(3)); INSERT INTO T VALUES (1, 1.5, 1, 'x'), (2, 2.5, 0, 'yy')");
        }

        [Fact]
        public void EachRequestKindRunsWhenItsPreconditionHoldsAndMakesItsChange()
        {
            WriteTable();
            // Three requests add columns, and one copies S to S2, one renames B to R, one changes
            // A to double, one widens S to 25 and one deletes the copy S2.
            DatabaseChangeRequest[] batch = {
                new CreateDatabaseColumnRequestWithDefaultData("T", "D", typeof(double), 0, false, 80.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("T", "N", typeof(string), 5, false, "it's", true),
                new CreateDatabaseColumnRequestWithGeneratedData("T", "G", typeof(int), 0, false, "K", row => (int)row[0] * 10),
                new DuplicateDatabaseColumnRequest("T", "S", "S2", typeof(string), 3, false),
                new RenameDatabaseColumnRequest("T", "B", "R", typeof(bool), 0, false),
                new ChangeColumnTypeCommandRequest("T", "A", typeof(double), 0, false),
                new ChangeColumnWidth("T", "S", 25),
                new DeleteDatabaseColumnRequest("T", "S2"),
            };
            Assert.True(Process(batch));

            DataTable table = Table();
            Assert.Equal(new object[] { 80.0, 80.0 }, Column(table, "D"));
            // The apostrophe in the default value shows that text defaults reach the table intact.
            Assert.Equal(new object[] { "it's", "it's" }, Column(table, "N"));
            // G is computed from K for each row: 1×10 gives 10 and 2×10 gives 20.
            Assert.Equal(new object[] { 10, 20 }, Column(table, "G"));
            Assert.Equal(new object[] { true, false }, Column(table, "R"));
            Assert.Equal(new object[] { 1.5, 2.5 }, Column(table, "A"));
            Assert.Equal(new object[] { "x", "yy" }, Column(table, "S"));
            // S2 is gone after its delete and B is gone after the rename, which leaves seven
            // columns.
            Assert.Equal(new[] { "K", "S", "D", "N", "G", "R", "A" }.OrderBy(c => c),
                table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).OrderBy(c => c));

            // Again: the columns to add are there and B is gone, while the copy of S, the type and
            // width changes and the delete of the copy find what they need; the values stay.
            using (SqlCeConnection connection = new SqlCeConnection("Data Source=" + PathOf("T.sdf")))
            {
                connection.Open();
                // The results follow the batch order. Only the copy of S, the type and width
                // changes and the delete of the copy report their precondition as holding again.
                Assert.Equal(new[] { false, false, false, true, false, true, true, false },
                    batch.Select(r => r.HasPreconditionBeenSatisfied(connection, null)).ToArray());
                IDbCommand command = connection.CreateCommand();
                command.CommandText = "SELECT type FROM pragma_table_info('T') WHERE name = 'S'";
                // The declared type shows the width change to 25.
                Assert.Equal("nvarchar(25)", command.ExecuteScalar());
            }
            // A second run of the whole batch still succeeds and leaves the values of A unchanged.
            Assert.True(Process(batch));
            Assert.Equal(new object[] { 1.5, 2.5 }, Column(Table(), "A"));
        }

        [Fact]
        public void AFailedRequestRollsTheWholeBatchBack()
        {
            WriteTable();
            // The last request names a table that does not exist, so the batch fails and Process
            // returns false.
            Assert.False(Process(
                new CreateDatabaseColumnRequestWithDefaultData("T", "X", typeof(int), 0, false, 1, true),
                new DeleteDatabaseColumnRequest("T", "S"),
                new RenameDatabaseColumnRequest("T", "B", "R", typeof(bool), 0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Missing", "Y", typeof(int), 0, false, 1, true)));

            DataTable table = Table();
            // The columns and their order are unchanged: X was not added, S not deleted and B not
            // renamed.
            Assert.Equal(new[] { "K", "A", "B", "S" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "x", "yy" }, Column(table, "S"));
        }
    }
}
