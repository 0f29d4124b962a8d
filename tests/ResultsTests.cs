/*
 * Tests the results-database conversion in three ways: through ResultsDB_Converter directly,
 * through MainForm in this process, and through the program run as a separate process. RunWindow
 * hosts the form on its own thread with a message loop. It can close the form with a timer and
 * answer the follow-up question by clicking a button, then returns the title and stage text
 * captured when the form closed. Captured swaps Console.Out around an action so tests can check
 * what the conversion printed. Other tests check cancellation with exit code 3, merging of
 * speakers and microphones by serial number, and a bad microphone id stopping the run. The last
 * test checks how ManageInvalidIDs hands out new ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EARfit5.ConvertSDFToNoSQL;
using EARfit5.Database;
using EARfit5.Models;
using EF5.DataTables;
using LiteDB;
using Xunit;

namespace ConvertSDFToNoSQL.Tests
{
    public class ResultsTests : Fixture
    {
        /// <summary>
        /// Adds 20,000 fit tests to the first session, so that a cancel comes while rows are converted.
        /// </summary>
        private const string ManyFitTests = "WITH RECURSIVE n(i) AS (SELECT 10 UNION ALL SELECT i + 1 FROM n " +
            "WHERE i < 20000) INSERT INTO Tbl_FitTest (fitTestID, SessionID) SELECT i, 1 FROM n";

        /// <summary>
        /// Runs the window as Program does, on a thread of its own. With a cancel action, a timer
        /// on the UI thread cancels at once and answers the question through the dialog's button.
        /// Gives the title and the stage text the window closed with.
        /// </summary>
        private static string[] RunWindow(Action<MainForm> cancel = null, string answer = null)
        {
            // Written by the FormClosing handler on the window thread and read only after Join, so
            // it is null if the form never raised FormClosing.
            string[] texts = null;
            Thread thread = new Thread(() =>
            {
                MainForm form = new MainForm();
                // Find with false searches only the form's direct children, so lblStage must sit
                // directly on the form.
                form.FormClosing += (s, e) => texts = new[] { form.Text, form.Controls.Find("lblStage", false)[0].Text };
                System.Windows.Forms.Timer start = new System.Windows.Forms.Timer { Interval = 1 };
                System.Windows.Forms.Timer reply = new System.Windows.Forms.Timer { Interval = 1 };
                // The start timer fires once. Reply polling is started before cancel runs, so that
                // if cancel opens a modal question, its nested message loop still delivers the
                // reply timer's ticks.
                start.Tick += (s, e) => { start.Stop(); reply.Start(); cancel(form); };
                reply.Tick += (s, e) =>
                {
                    // Any open form other than the main one is taken to be the question.
                    Form question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (question != null)
                    {
                        reply.Stop();
                        // The button is matched by its exact text, so answer must be the shown
                        // label. Single throws if no button, or more than one, has that text.
                        question.Controls.OfType<Button>().Single(b => b.Text == answer).PerformClick();
                    }
                };
                // With no cancel action no timer starts, and the window closes only when the
                // conversion ends.
                if (cancel != null)
                {
                    start.Start();
                }
                Application.Run(form);
            });
            // A background thread cannot keep the test process alive if the window hangs.
            thread.IsBackground = true;
            thread.Start();
            // Gives the window 60 seconds; past that the assertion fails.
            Assert.True(thread.Join(60000));
            return texts;
        }

        private static string Captured(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that later output reaches the real console even when the
                // action throws.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void ConvertsResultsInTheWindow()
        {
            WriteSdf("Products.sdf", "Products.sql");
            // Products are converted first, so that converted fit tests can carry the product SKUs
            // checked further down.
            new ProductsDB_Converter().ConvertProductsDatabase(null);
            Directory.CreateDirectory(PathOf("Languages"));
            // Translations are keyed by the English text. The title checked below is the
            // translation followed by ": " and the folder.
            using (LiteDatabase languages = new LiteDatabase(PathOf("Languages", "Languages.db")))
            {
                languages.GetCollection("Translations").Insert(new[] {
                    new BsonDocument { ["_id"] = "Converting E-A-Rfit™ database", ["Value"] = "Konvertierung" },
                    new BsonDocument { ["_id"] = "Converting fit test data", ["Value"] = "Fit-Tests" } });
            }
            Guid applicationId = Guid.NewGuid();
            // Every converted record is expected to carry this application id.
            File.WriteAllText(PathOf("ApplicationId.txt"), applicationId.ToString());
            WriteSdf("Results.sdf", "Results16.sql");
            // The original bytes are kept to compare against the backup copy after the run.
            byte[] sdf = File.ReadAllBytes(PathOf("Results.sdf"));

            string[] texts = RunWindow();

            Assert.Equal(0, Environment.ExitCode);
            Assert.Equal(new[] { "Konvertierung: " + Folder, "Fit-Tests" }, texts);
            // The backup is named Results with no extension and holds the untouched file. No
            // Results.old appears because a version-16 file is not upgraded first.
            Assert.Equal(sdf, File.ReadAllBytes(PathOf("backupSDF", "Results")));
            Assert.False(File.Exists(PathOf("backupSDF", "Results.old")));
            Assert.False(File.Exists(PathOf("Results.sdf")));
            Assert.False(Directory.Exists(PathOf("temp")));

            VersionResults version = Stored<VersionResults>("Results").Single();
            Assert.Equal(new[] { 16, 0 }, new[] { version.Major, version.Minor });
            Company acme = Stored<Company>("Results").Single(c => c.Name == "Acme");
            Assert.Equal(new object[] { "Lyon", 33L, "Badge", "Dept", "Role", 85.0, 70.0 }, new object[] { acme.City,
                acme.CountryID, acme.EmployeeIDLabel, acme.EmployeeSectionLabel, acme.EmployeeFunctionLabel,
                acme.MaxAttenuatedExposure, acme.MinAttenuatedExposure });
            // The second company is carried over but flagged as deleted.
            Assert.True(Stored<Company>("Results").Single(c => c.Name == "Beta").Deleted);
            Operator olga = Stored<Operator>("Results").Single();
            Assert.Equal("olga@example.org", olga.Email);
            Employee eve = Stored<Employee>("Results").Single(e => e.FirstName == "Eve");
            Assert.Equal(acme.Id, eve.CompanyGuid);
            Assert.Equal(92.5, eve.Exposure);

            List<Speaker> speakers = Stored<Speaker>("Results");
            // Three speakers: SPK-A, the other speaker in the script, and the UnknownSpeaker entry
            // that collects sessions with no match.
            Speaker unknown = speakers.Single(s => s.SpeakerSN == "UnknownSpeaker");
            Assert.Equal(new[] { "D1", "D2" }, speakers.Single(s => s.SpeakerSN == "SPK-A").SpeakerHistoryList.Select(h => h.DSP_FirmwareVersion));
            Assert.Equal(3, speakers.Count);
            List<Microphone> microphones = Stored<Microphone>("Results");
            Microphone left = microphones.Single(m => m.MicrophoneSN == "MIC-L");
            Microphone right = microphones.Single(m => m.MicrophoneSN == "MIC-R");

            // Sessions are sorted by visit date so that the index positions below are stable.
            List<Session> sessions = Stored<Session>("Results").OrderBy(s => s.VisitDate).ToList();
            Session first = sessions[0];
            Assert.Equal(new[] { acme.Id, eve.Id, olga.Id, speakers.Single(s => s.SpeakerSN == "SPK-A").Id, left.Id, right.Id },
                new[] { first.CompanyGuid, first.EmployeeID, first.OperatorID, first.SpeakerID, first.LeftMicrophoneID, first.RightMicrophoneID });
            Assert.Equal(TimeSpan.FromSeconds(60), first.Duration);
            Assert.Equal(left.Id, sessions[1].LeftMicrophoneID);
            // With more than one real speaker, the third and fourth sessions, which have no match,
            // both point at UnknownSpeaker.
            Assert.Equal(new[] { unknown.Id, unknown.Id }, new[] { sessions[2].SpeakerID, sessions[3].SpeakerID });

            // Sorted by exposure, index 1 is the fit test of the first session, and index 0 is one
            // with no right product.
            List<FitTest> fitTests = Stored<FitTest>("Results").OrderBy(f => f.Exposure).ToList();
            FitTest fitTest = fitTests[1];
            Assert.Equal(new[] { first.Id, acme.Id, eve.Id }, new[] { fitTest.SessionID, fitTest.CompanyGuid, fitTest.EmployeeId });
            // A missing right product gives an empty SKU string, not null.
            Assert.Equal(new[] { "SKU-1", "SKU-2", "SKU-1", "" }, new[] { fitTest.LeftProductSKU, fitTest.RightProductSKU,
                fitTests[0].LeftProductSKU, fitTests[0].RightProductSKU });
            Assert.Equal(20.5, fitTest.FilteredResults.F_PAR_L);
            Assert.Equal(1.5f, fitTest.FilteredResults.L_RMS_SPLX_Z);
            Assert.Equal(11, fitTest.OB_Data.L_PAR_125);
            Assert.Equal(0.9, fitTest.OB_Data.R_COH_8000);
            Assert.Equal("first", fitTest.VisitNotes);

            Assert.All(new[] { acme.ApplicationId, olga.ApplicationId, eve.ApplicationId, unknown.ApplicationId,
                left.ApplicationId, first.ApplicationId, fitTest.ApplicationId }, id => Assert.Equal(applicationId, id));
        }

        /// <summary>
        /// The X windows whose name holds the text, waiting up to 15 s for one that is not in the
        /// known ones.
        /// </summary>
        private static string[] NewWindows(string name, string[] known)
        {
            // 300 tries with a 50 ms pause each gives the 15-second limit.
            for (int tries = 0; tries < 300; tries++)
            {
                using (System.Diagnostics.Process search = Start("xdotool", "search", "--name", name))
                {
                    // xdotool prints one window id per line. Except removes ids already known,
                    // along with duplicates.
                    string[] found = search.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Except(known).ToArray();
                    if (found.Length > 0)
                    {
                        return found;
                    }
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("No new window named " + name);
        }

        [Fact]
        public void CancelButtonAnsweredYesEndsTheProgram()
        {
            WriteSdf("Results.sdf", "Results16.sql", ManyFitTests);
            // Only the folder is passed, with no boolean flag, so the program shows its window.
            using (System.Diagnostics.Process program = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConvertSDFToNoSQL.exe"), Folder))
            {
                // Standard output is read asynchronously so that a full pipe cannot block the
                // program while xdotool drives it.
                var output = program.StandardOutput.ReadToEndAsync();
                // Once the conversion has named the folder in the title, Return presses the
                // window's focused Cancel button, then the Yes of the question that it opens,
                // which has the same title.
                string[] window = NewWindows(Folder, new string[0]);
                Start("xdotool", "key", "--window", window[0], "Return").WaitForExit();
                // The first window is excluded from the second search, so that the question dialog
                // is found even though it has the same title.
                Start("xdotool", "key", "--window", NewWindows(Folder, window)[0], "Return").WaitForExit();
                if (!program.WaitForExit(60000))
                {
                    // A program still running after 60 seconds is killed, and the exit-code
                    // assertion then fails.
                    program.Kill();
                }

                Assert.Equal(3, program.ExitCode);
                Assert.Contains("User cancelled database conversion.", output.Result);
                // A cancelled run leaves Results.sdf in place, ready for another attempt.
                Assert.True(File.Exists(PathOf("Results.sdf")));
            }
        }

        [Fact]
        public void CancelAnsweredYesStopsTheConversionBeforeTheStoreIsReplaced()
        {
            // An earlier store with one company, closed so that its file is free for the
            // conversion.
            ResultsDB.Instance.CompanyListUpdate(new List<Company> { new Company("Earlier", "ID", "Section", "Function") });
            ResultsDB.Instance.Close();
            WriteSdf("Results.sdf", "Results16.sql", ManyFitTests);

            // Closing the form stands in for a cancel; the question is answered Yes.
            string output = Captured(() => RunWindow(form => form.Close(), "Yes"));

            // The in-process run reports the cancel through Environment.ExitCode instead of by
            // ending the process.
            Assert.Equal(3, Environment.ExitCode);
            Assert.Contains("User cancelled database conversion.", output);
            // The earlier store still holds its single company, so nothing was replaced.
            Assert.Equal("Earlier", Stored<Company>("Results").Single().Name);
            Assert.True(File.Exists(PathOf("Results.sdf")));
        }

        [Fact]
        public void ClosingTheWindowAnsweredNoLetsTheConversionEnd()
        {
            WriteSdf("Results.sdf", "Results16.sql");
            string output = Captured(() => RunWindow(form => form.Close(), "No"));
            Assert.Equal(0, Environment.ExitCode);
            Assert.DoesNotContain("cancelled", output);
            // Answering No lets the run finish, so both companies from the script are stored and
            // the file is backed up.
            Assert.Equal(2, Stored<Company>("Results").Count);
            Assert.True(File.Exists(PathOf("backupSDF", "Results")));
        }

        [Fact]
        public void SpeakersAndMicrophonesMergeBySerialNumberAndUnmatchedSessionsGoToTheOnlySpeaker()
        {
            // With SPK-B deleted only one speaker is left, so sessions without a match go to it
            // and no UnknownSpeaker is made.
            WriteSdf("Results.sdf", "Results16.sql", "DELETE FROM Tbl_Speaker WHERE SpeakerSN = 'SPK-B'");
            Assert.True(new ResultsDB_Converter().ConvertResultsDatabase(null));

            Speaker speaker = Stored<Speaker>("Results").Single();
            Assert.Equal(new[] { "D1", "D2" }, speaker.SpeakerHistoryList.Select(h => h.DSP_FirmwareVersion));
            Assert.Equal(new DateTime(2020, 1, 1), speaker.SpeakerHistoryList[1].InspectionDate.ToUniversalTime());
            // Every session, matched or not, points at the single speaker.
            Assert.All(Stored<Session>("Results"), s => Assert.Equal(speaker.Id, s.SpeakerID));

            List<Microphone> microphones = Stored<Microphone>("Results");
            Assert.Equal(2, microphones.Count);
            Microphone left = microphones.Single(m => m.MicrophoneSN == "MIC-L");
            Assert.Equal(5, left.FitTestCount);
            Assert.Equal(new[] { 13.2, 13.4 }, left.Measurements.Select(m => m.MeasurementMicrophoneSensitivity));
            // The first measurement has status 2 and the second has none.
            Assert.Equal(new[] { (MicrophoneVerificationStatus?)2, null }, left.Measurements.Select(m => m.VerificationStatus));
            Assert.Equal(new[] { 0.5, 0.7, 2.5 }, left.Baselines.Select(b => b.Baseline));
            // Baselines keep their source order, so frequency 1 appears twice.
            Assert.Equal(new[] { 1, 2, 1 }, left.Baselines.Select(b => b.Frequency));
        }

        [Fact]
        public void InvalidMicrophoneIdStopsTheConversionAndKeepsTheEarlierStore()
        {
            ResultsDB.Instance.CompanyListUpdate(new List<Company> { new Company("Earlier", "ID", "Section", "Function") });
            ResultsDB.Instance.Close();
            // Session 2 gets a left microphone id of 0.
            WriteSdf("Results.sdf", "Results16.sql", "UPDATE Tbl_Session SET LeftMicrophoneID = 0 WHERE SessionID = 2");

            string output;
            // Only the folder is given, so this runs with the window and ends with a non-zero exit
            // code.
            Assert.NotEqual(0, Run(out output, Folder));

            Assert.Contains("Invalid left microphone ID: '0'.  Please contact customer support for assistance.", output);
            Assert.Equal("Earlier", Stored<Company>("Results").Single().Name);
            // The failed run keeps both the earlier store and Results.sdf.
            Assert.True(File.Exists(PathOf("Results.sdf")));
        }

        [Fact]
        public void ManageInvalidIDsGivesDefaultIdsNewIdsPastTheHighest()
        {
            DataTable table = new DataTable();
            table.Columns.Add("SpeakerID", typeof(int));
            foreach (int id in new[] { 0, 5, 9, 6 })
            {
                table.Rows.Add(id);
            }
            // The wrapper's rows follow later edits to the table, which the last check relies on.
            EF5DataRowCollection rows = new EF5DataTable(table).Rows;

            ManageInvalidIDs<int> ids = new ManageInvalidIDs<int>();
            // The highest id among 0, 5, 9 and 6 is 9, so a default id of 0 gets 10.
            Assert.Equal(10, ids.Update(0, rows, "SpeakerID"));
            Assert.Equal(5, ids.Update(5, rows, "SpeakerID"));
            // 10 is already handed out, so the next default id gets 11.
            Assert.Equal(11, ids.Update(0, rows, "SpeakerID"));

            foreach (DataRow row in table.Rows)
            {
                row[0] = 0;
            }
            // With every row at 0 the highest id is 0, so a fresh instance gives 1.
            Assert.Equal(1, new ManageInvalidIDs<int>().Update(0, rows, "SpeakerID"));
        }
    }
}
