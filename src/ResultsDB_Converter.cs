/*
 * Converts a results database that has been loaded into an EF5DataSet into model objects and
 * writes them through the ResultsDB singleton. It also upgrades an existing results database file
 * whose stored version is older than 16.0. ConvertDataSetToModels reads the tables in dependency
 * order and keeps dictionaries from old integer row IDs to the new model objects, so later tables
 * can turn their foreign keys into the new objects' Ids. Speakers and microphones are merged by
 * serial number. A session whose speaker ID cannot be found falls back to the only speaker, or to
 * a placeholder speaker that GetUnknownSpeaker creates once. HandleVersionCheck copies the file to
 * a .old backup and then applies change requests, with a static flag preventing re-entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using EF5.DataTables;
using EARfit5.Database;
using EARfit5.Models;

namespace EARfit5.ConvertSDFToNoSQL
{
    /// <summary>
    /// Overrides the base converter's database name, close, version check and dataset conversion
    /// members for the results database.
    /// </summary>
    public class ResultsDB_Converter : BaseDB_Converter
    {
        /// <summary>
        /// Serial number given to the placeholder speaker. It is added to speakerDictionary under
        /// this key, so that Add throws if a real speaker row already uses the same serial number.
        /// </summary>
        private const string UnknownSpeakerSN = "UnknownSpeaker";
        /// <summary>
        /// Zero means no placeholder speaker has been created yet. Once set it stays fixed for this
        /// instance, so every later session with an unresolved speaker shares the same placeholder.
        /// </summary>
        private int unknownSpeakerID;
        /// <summary>
        /// Static, so the re-entry guard is shared by all instances of this converter and not just
        /// the current one.
        /// </summary>
        private static bool _insideResultsHandleVersionCheck;

        /// <summary>
        /// Returns the old-style integer ID for a placeholder speaker and creates that speaker on
        /// the first call. Both dictionaries passed in are changed, so later lookups in
        /// ConvertDataSetToModels see the placeholder like any other speaker.
        /// </summary>
        private int GetUnknownSpeaker(Dictionary<int, Speaker> speakerLookup, Dictionary<string, Speaker> speakerDictionary)
        {
            // Later calls skip creation entirely and return the cached ID, even if they pass in
            // different dictionaries.
            if (unknownSpeakerID == 0)
            {
                // Get the first speaker ID in the range 1 to 65535 that isn't in the speaker lookup table.
                int newUnknownSpeakerID = Enumerable.Range(1, 65535).Except(speakerLookup.Keys).First();

                // The placeholder receives a fresh Guid, because sessions store
                // speakerLookup[id].Id and need that Id to point at this speaker.
                Speaker unknownSpeaker = new Speaker { SpeakerSN = UnknownSpeakerSN, ApplicationId = SynchronizationDALManager.Instance.ApplicationId };
                unknownSpeaker.Id = Guid.NewGuid();
                // A single history entry timestamped with the current UTC time, using marker
                // strings instead of real firmware versions.
                unknownSpeaker.SpeakerHistoryList = new List<SpeakerHistory>
                {
                    new SpeakerHistory
                    {
                        InspectionDate = DateTime.UtcNow,
                        DSP_FirmwareVersion = "DSP_Unknown",
                        SSL_FirmwareVersion = "SSL_Unknown",
                        USB_FirmwareVersion = "USB_Unknown"
                    }
                };

                // The cached ID is the smallest free integer found above. For example, with
                // existing keys {1, 2, 4} the Except/First query yields 3. If all 65535 values are
                // taken, First throws InvalidOperationException.
                unknownSpeakerID = newUnknownSpeakerID;

                // Registering under the new ID lets the session loop's
                // speakerLookup[managedSpeakerID] resolve to the placeholder.
                speakerLookup.Add(unknownSpeakerID, unknownSpeaker);
                speakerDictionary.Add(unknownSpeaker.SpeakerSN, unknownSpeaker);

                // The whole speaker list, placeholder included, is written again, because the
                // speaker table was already written once before any session was read.
                List<Speaker> speakerList = speakerDictionary.Values.ToList();
                ResultsDB.Instance.SpeakerListUpdate(speakerList);
            }

            return unknownSpeakerID;
        }

        /// <summary>
        /// Public entry point. It delegates to the base class's generic ConvertDatabase with Guid
        /// as the type argument and returns that call's result unchanged.
        /// </summary>
        public bool ConvertResultsDatabase(IAmConverterLogger logger)
        {
            return this.ConvertDatabase<Guid>(logger, true);
        }

        /// <summary>
        /// Passes straight through to the ResultsDB singleton, so setting it here changes the name
        /// ResultsDB itself uses.
        /// </summary>
        internal override string DatabaseName
        {
            get { return ResultsDB.Instance.DatabaseName; }
            set { ResultsDB.Instance.DatabaseName = value; }
        }

        /// <summary>
        /// Closes the shared ResultsDB instance rather than anything owned by this converter.
        /// </summary>
        internal override void Close()
        {
            ResultsDB.Instance.Close();
        }

        /// <summary>
        /// Builds an empty VersionResults and lets the base helper fill it from the
        /// "Tbl_VersionResults" table. Major and Minor then hold the version stored in the file.
        /// </summary>
        private VersionResults GetResultsVersion_TblVersion()
        {
            VersionResults version = new VersionResults();
            this.GetVersion_TblVersion<Guid>(version, "Tbl_VersionResults");
            return version;
        }

        /// <summary>
        /// Compares the file's stored version with the 16.0 target. A newer file only gets a status
        /// message. An older file is backed up and upgraded, and equal versions do nothing.
        /// </summary>
        internal override void HandleVersionCheck(IAmConverterLogger logger, ConnectionPool pool)
        {
            // Guards against re-entry. The flag is cleared when this block ends, even by an exception.
            if (_insideResultsHandleVersionCheck == false)
            {
                _insideResultsHandleVersionCheck = true;
                try
                {

                    // Shown before the version is read, so this status text appears even when no
                    // upgrade turns out to be needed.
                    SetStageStatusText(logger, Translate(logger, "Updating database to latest version"), 0);

                    VersionResults version = GetResultsVersion_TblVersion();
                    // Major and minor are packed into one integer so a single comparison orders
                    // them. For example, 15.3 becomes 150003 and 16.0 becomes 160000, so 15.3
                    // sorts below 16.0. This holds only while Minor stays below 10000.
                    int dbVersion = (version.Major * 10000) + version.Minor;
                    int currentVersion = (MajorVersion * 10000) + MinorVersion;

                    // A database newer than this code is left untouched. Only a status message
                    // reports the mismatch.
                    if (dbVersion > currentVersion)
                    {
                        SetStageStatusText(logger, string.Format(LanguageDB.Instance.GetValue("Results database has a newer version ({0}.{1}) than expected ({2}.{3})"), version.Major, version.Minor, MajorVersion, MinorVersion), 0);
                    }
                    else if (currentVersion > dbVersion)
                    {
                        string detail = string.Format(LanguageDB.Instance.GetValue("Results database will be updated from {0}.{1} to {2}.{3}"), version.Major, version.Minor, MajorVersion, MinorVersion);
                        SetStageStatusText(logger, detail, 0);

                        // The pool is closed before the file is copied. The change requests later
                        // run on a connection taken from this same pool.
                        pool.Close();

                        string networkFilePath = BaseDB.CreateDatabaseName(DatabaseName);
                        // Path.ChangeExtension replaces only the final extension, so the backup
                        // sits beside the database with the same base name and a .old extension.
                        string networkOldFilePath = Path.ChangeExtension(networkFilePath, ".old");

                        // Remove it if it already exists.
                        try { File.Delete(networkOldFilePath); }
                        catch { }

                        // Failures of both the delete and the copy are swallowed. If they fail,
                        // the upgrade still runs, with no fresh backup.
                        try { File.Copy(networkFilePath, networkOldFilePath); }
                        catch { }

                        // The change requests are built with an empty string argument, and the
                        // same empty string is passed again when they are processed below.
                        DatabaseChangeRequest[] changeRequests = ResultsDatabaseConverter.BuildCommands(string.Empty);

                        // The connection is disposed at the end of the using block, after all
                        // change requests have been processed.
                        using (IDbConnection dbConnection = pool.Connection)
                        {
                            this.ProcessDatabaseChangeRequests(changeRequests, dbConnection, string.Empty);
                        }
                    }

                }
                finally
                {
                    // Runs after a normal finish and after an exception alike, so a failed upgrade
                    // does not block later version checks.
                    _insideResultsHandleVersionCheck = false;
                }
            }
        }

        /// <summary>
        /// Target schema version 16.0. HandleVersionCheck packs it as 16 * 10000 + 0 = 160000.
        /// </summary>
        private const int MajorVersion = 16;
        private const int MinorVersion = 0;

        /// <summary>
        /// Converts tables in a fixed order: versions, companies, operators, employees, speakers,
        /// microphones, microphone baselines, sessions, fit tests, filtered results and OB data.
        /// Each later table resolves its integer foreign keys through lookups filled by the earlier
        /// loops. Indexing a lookup with an ID that was never added throws KeyNotFoundException and
        /// ends the conversion.
        /// </summary>
        internal override void ConvertDataSetToModels(IAmConverterLogger logger, EF5DataSet ds)
        {
            // These lookups map the old integer primary keys to the newly built objects. Speakers
            // and microphones also get lookups keyed by serial number, which is how rows sharing a
            // serial are merged.
            Dictionary<int, Company> companyLookup = new Dictionary<int, Company>();
            Dictionary<int, Operator> operatorLookup = new Dictionary<int, Operator>();
            Dictionary<int, Employee> employeeLookup = new Dictionary<int, Employee>();
            Dictionary<int, Speaker> speakerLookup = new Dictionary<int, Speaker>();
            Dictionary<string, Speaker> speakerDictionary = new Dictionary<string, Speaker>();
            Dictionary<int, string> microphoneSNLookup = new Dictionary<int, string>();
            Dictionary<string, Microphone> microphoneLookupBySN = new Dictionary<string, Microphone>();
            Dictionary<int, Session> sessionLookup = new Dictionary<int, Session>();
            Dictionary<int, FitTest> fitTestLookup = new Dictionary<int, FitTest>();

            // Incremented once per status message, so each table stage reports its own index to
            // the logger.
            int stageCounter = 0;

            SetStageStatusText(logger, Translate(logger, "Converting table version data"), stageCounter++);
            EF5DataTable tbl_VersionResults = ds.Tables["tbl_VersionResults"];
            List<VersionResults> newVersionsResults = new List<VersionResults>();
            // Each stage resets the progress range to that table's row count, and its loop reports
            // the zero-based row index i.
            SetElementProgressLimits(logger, 0, tbl_VersionResults.Rows.Count);
            int i = 0;

            foreach (EF5DataRow r in tbl_VersionResults.Rows)
            {
                // Every converted version row gets LastSyncDate = DateTime.MinValue rather than a
                // value read from the row.
                var newVersion = new VersionResults()
                {
                    Major = this.HandleNull<int>(r["Major"]),
                    Minor = this.HandleNull<int>(r["Minor"]),
                    Notes = this.HandleNull<string>(r["Notes"]),
                    LastSyncDate = DateTime.MinValue
                };
                
                newVersionsResults.Add(newVersion);

                SetStageElementProgress(logger, i++);
            }

            ResultsDB.Instance.VersionListUpdate(newVersionsResults);  


            SetStageStatusText(logger, Translate(logger, "Converting company data"), stageCounter++);
            EF5DataTable tbl_Company = ds.Tables["tbl_Company"];
            SetElementProgressLimits(logger, 0, tbl_Company.Rows.Count);
            List<Company> newCompanies = new List<Company>();
            i = 0;

            foreach (EF5DataRow r in tbl_Company.Rows)
            {
                // The constructor receives translated default labels. The initializer then
                // overwrites the three label properties with the row's values.
                var newCompany = new Company(
                    LanguageDB.Instance.GetValue("New Company"),
                    LanguageDB.Instance.GetValue("Employee ID"),
                    LanguageDB.Instance.GetValue("Section"),
                    LanguageDB.Instance.GetValue("Function"))
                {
                    ApplicationId = SynchronizationDALManager.Instance.ApplicationId,
                    Address = this.HandleNull<string>(r["Address"]),
                    City = this.HandleNull<string>(r["City"]),
                    CountryID = Convert.ToInt64(this.HandleNull<int>(r["CountryID"])),
                    Deleted = this.HandleNull<bool>(r["Deleted"]),
                    EmployeeFunctionLabel = this.HandleNull<string>(r["EmployeeFunctionLabel"]),
                    EmployeeIDLabel = this.HandleNull<string>(r["EmployeeIDLabel"]),
                    EmployeeSectionLabel = this.HandleNull<string>(r["EmployeeSectionLabel"]),
                    MaxAttenuatedExposure = this.HandleNull<double>(r["MaxAttenuatedExposure"]),
                    MinAttenuatedExposure = this.HandleNull<double>(r["MinAttenuatedExposure"]),
                    Name = this.HandleNull<string>(r["Name"]),
                    PostalZIP = this.HandleNull<string>(r["PostalZIP"]),
                    StateProvince = this.HandleNull<string>(r["StateProvince"])
                };
                newCompanies.Add(newCompany);

                // Dictionary.Add throws ArgumentException on a duplicate CompanyID, so each
                // company ID must appear only once in the table.
                companyLookup.Add(this.HandleNull<int>(r["CompanyID"]), newCompany);

                SetStageElementProgress(logger, i++);
            }

            ResultsDB.Instance.CompanyListUpdate(newCompanies);

            SetStageStatusText(logger, Translate(logger, "Converting operator data"), stageCounter++);
            EF5DataTable tbl_Operator = ds.Tables["tbl_Operator"];
            SetElementProgressLimits(logger, 0, tbl_Operator.Rows.Count);
            List<Operator> newOperators = new List<Operator>();
            i = 0;

            foreach (EF5DataRow r in tbl_Operator.Rows)
            {
                // CountryID and IndustryID are read as int and widened to Int64 with
                // Convert.ToInt64.
                var newOperator = new Operator
                {
                    ApplicationId = SynchronizationDALManager.Instance.ApplicationId,
                    Address = this.HandleNull<string>(r["Address"]),
                    Cellphone = this.HandleNull<string>(r["Cellphone"]),
                    City = this.HandleNull<string>(r["City"]),
                    Company = this.HandleNull<string>(r["Company"]),
                    CountryID = Convert.ToInt64(this.HandleNull<int>(r["CountryID"])),
                    Deleted = this.HandleNull<bool>(r["Deleted"]),
                    Email = this.HandleNull<string>(r["Email"]),
                    Fax = this.HandleNull<string>(r["Fax"]),
                    FirstName = this.HandleNull<string>(r["FirstName"]),
                    IndustryID = Convert.ToInt64(this.HandleNull<int>(r["IndustryID"])),
                    LastName = this.HandleNull<string>(r["LastName"]),
                    PostalZIP = this.HandleNull<string>(r["PostalZIP"]),
                    StateProvince = this.HandleNull<string>(r["StateProvince"]),
                    Telephone = this.HandleNull<string>(r["Telephone"])
                };

                newOperators.Add(newOperator);

                // The operator ID is kept only for sessions, which store operatorLookup[...].Id.
                operatorLookup.Add(this.HandleNull<int>(r["OperatorID"]), newOperator);

                SetStageElementProgress(logger, i++);
            }

            ResultsDB.Instance.OperatorListUpdate(newOperators);

            SetStageStatusText(logger, Translate(logger, "Converting employee data"), stageCounter++);
            EF5DataTable tbl_Employee = ds.Tables["tbl_Employee"];
            SetElementProgressLimits(logger, 0, tbl_Employee.Rows.Count);
            List<Employee> newEmployees = new List<Employee>();
            i = 0;

            foreach (EF5DataRow r in tbl_Employee.Rows)
            {
                // CompanyGuid comes from companyLookup, which is why companies must be converted
                // first. An employee row whose CompanyID has no company row throws
                // KeyNotFoundException.
                var newEmployee = new Employee
                {
                    ApplicationId = SynchronizationDALManager.Instance.ApplicationId,
                    CompanyGuid = companyLookup[this.HandleNull<int>(r["CompanyID"])].Id,
                    Deleted = this.HandleNull<bool>(r["Deleted"]),
                    Exposure = this.HandleNull<double>(r["Exposure"]),
                    FirstName = this.HandleNull<string>(r["FirstName"]),
                    Function = this.HandleNull<string>(r["Function"]),
                    LastName = this.HandleNull<string>(r["LastName"]),
                    Number = this.HandleNull<string>(r["Number"]),
                    Section = this.HandleNull<string>(r["Section"])
                };
                newEmployees.Add(newEmployee);

                employeeLookup.Add(this.HandleNull<int>(r["EmployeeID"]), newEmployee);

                SetStageElementProgress(logger, i++);
            }

            ResultsDB.Instance.EmployeeListUpdate(newEmployees, false);

            SetStageStatusText(logger, Translate(logger, "Converting speaker data"), stageCounter++);
            EF5DataTable tbl_Speaker = ds.Tables["tbl_Speaker"];
            SetElementProgressLimits(logger, 0, tbl_Speaker.Rows.Count);
            i = 0;

            foreach (EF5DataRow r in tbl_Speaker.Rows)
            {
                // A speaker ID of zero or below is reported here but the row is still converted.
                // Sessions that use such an ID are stopped later by the check in the session loop.
                int speakerID = this.HandleNull<int>(r["SpeakerID"]);
                string speakerSN = this.HandleNull<string>(r["SpeakerSN"]);
                if (speakerID <= 0)
                {
                    string error = Translate(logger, string.Format("Invalid speaker ID: '{0}'.", speakerID));
                    SetStageStatusText(logger, error, 0);
                    Console.WriteLine(error);
                }
                // Each row becomes one history entry. Rows that share a serial number therefore
                // add entries to the same Speaker.
                var newSpeakerHistory = new SpeakerHistory
                {
                    DSP_FirmwareVersion = this.HandleNull<string>(r["DSP_FirmwareVersion"]),
                    USB_FirmwareVersion = this.HandleNull<string>(r["USB_FirmwareVersion"]),
                    SSL_FirmwareVersion = this.HandleNull<string>(r["SSL_FirmwareVersion"]),
                    InspectionDate = this.HandleNull<DateTime>(r["InspectionDate"])
                };

                // The first row for a serial number creates the Speaker. Later rows with that
                // serial only append their history and refresh ApplicationId.
                if (!speakerDictionary.ContainsKey(speakerSN))
                {
                    var newSpeaker = new Speaker
                    {
                        SpeakerSN = this.HandleNull<string>(r["SpeakerSN"]),
                        ApplicationId = SynchronizationDALManager.Instance.ApplicationId,
                        SpeakerHistoryList = new List<SpeakerHistory> { newSpeakerHistory }
                    };
                    speakerDictionary.Add(speakerSN, newSpeaker);
                }
                else
                {
                    Speaker newSpeaker = speakerDictionary[speakerSN];
                    newSpeaker.ApplicationId = SynchronizationDALManager.Instance.ApplicationId;
                    newSpeaker.SpeakerHistoryList.Add(newSpeakerHistory);
                }

                // Several old speaker IDs can map to the same Speaker object. A duplicate
                // SpeakerID makes Add throw.
                speakerLookup.Add(speakerID, speakerDictionary[speakerSN]);
                SetStageElementProgress(logger, i++);
            }

            // One Speaker is written per distinct serial number, not one per row. For example,
            // rows (1, "A"), (2, "A") and (3, "B") give two speakers.
            List<Speaker> speakerList = speakerDictionary.Values.ToList();
            ResultsDB.Instance.SpeakerListUpdate(speakerList);

            // Counts distinct serial numbers, taken before any placeholder is added. The session
            // loop uses it to decide how to handle an unknown speaker ID.
            int speakerCountFromDatabase = speakerList.Count;            

            SetStageStatusText(logger, Translate(logger, "Converting microphone data"), stageCounter++);
            EF5DataTable tbl_Microphone = ds.Tables["tbl_Microphone"];
            SetElementProgressLimits(logger, 0, tbl_Microphone.Rows.Count);
            List<Microphone> microphones = new List<Microphone>();
            i = 0;

            // Rows with the same serial number merge into one Microphone. Each row still
            // contributes one measurement and one mapping from its old ID to the serial.
            foreach (EF5DataRow row in tbl_Microphone.Rows)
            {
                int microphoneID = this.HandleNull<int>(row["MicrophoneID"]);
                string microphoneSN = this.HandleNull<string>(row["MicrophoneSN"]);

                Microphone microphone;
                // Only the first row seen for a serial creates the Microphone and adds it to the
                // list that gets written. Later rows reuse that object.
                if (!microphoneLookupBySN.TryGetValue(microphoneSN, out microphone))
                {
                    microphone = new Microphone(microphoneSN)
                    {
                        ApplicationId = SynchronizationDALManager.Instance.ApplicationId
                    };
                    microphoneLookupBySN.Add(microphoneSN, microphone);
                    microphones.Add(microphone);
                }

                // Lets baselines and sessions go from an old microphone ID to its serial, and from
                // the serial to the merged Microphone. A duplicate MicrophoneID throws.
                microphoneSNLookup.Add(microphoneID, microphoneSN);

                // DBNull becomes null. Any other value is unboxed as int? and cast to the enum, so
                // the column must hold an int.
                MicrophoneVerificationStatus? verificationStatus = row["VerificationStatus"] != DBNull.Value ? (MicrophoneVerificationStatus?)(int?)row["VerificationStatus"] : null;
                // The three band arrays start as seven zeros each; no column of this row fills
                // them. HasVerificationPassed follows the same DBNull-to-null pattern as
                // VerificationStatus.
                var measurement = new MicrophoneMeasurement
                   {
                       ReferenceMicrophoneSensitivity = this.HandleNull<double>(row["ReferenceMicrophoneSensitivity"]),
                       MeasurementMicrophoneSensitivity = this.HandleNull<double>(row["MeasurementMicrophoneSensitivity"]),
                       CalibrationDate = this.HandleNull<DateTime>(row["CalibrationDate"]),
                       BaselineCaptured = this.HandleNull<DateTime>(row["BaselineCaptured"]),
                       LastVerificationDate = this.HandleNull<DateTime>(row["LastVerificationDate"]),

                       VerificationStatus = verificationStatus,

                       HasVerificationPassed = row["HasVerificationPassed"] != DBNull.Value ? (bool?)row["HasVerificationPassed"] : null,
                       Verify_RMS_SPLX_Z = this.HandleNull<double>(row["Verify_RMS_SPLX_Z"]),
                       Verify_RMS_SPLY_Z = this.HandleNull<double>(row["Verify_RMS_SPLY_Z"]),
                       SPL_REF_OB = new double[7],
                       SPL_MEAS_OB = new double[7],
                       H3_OB = new double[7]

                   };                

                // The merged microphone keeps the largest FitTestCount among its rows. For
                // example, two rows with counts 3 and 5 leave 5.
                microphone.FitTestCount = Math.Max(microphone.FitTestCount, this.HandleNull<int>(row["FitTestCount"]));
                microphone.Measurements.Add(measurement);

                SetStageElementProgress(logger, i++);
            }

            SetStageStatusText(logger, Translate(logger, "Converting microphone baseline data"), stageCounter++);
            EF5DataTable tbl_MicrophoneBaseline = ds.Tables["tbl_MicrophoneBaseline"];
            SetElementProgressLimits(logger, 0, tbl_MicrophoneBaseline.Rows.Count);
            i = 0;
            foreach (EF5DataRow r in tbl_MicrophoneBaseline.Rows)
            {
                int microphoneRowID = this.HandleNull<int>(r["MicrophoneID"]);
                int frequency = this.HandleNull<int>(r["Frequency"]);

                // A baseline row whose MicrophoneID was never seen in the microphone table throws
                // KeyNotFoundException here.
                Microphone microphone = FindMicrophoneFromOldMicrophoneID(microphoneSNLookup, microphoneLookupBySN, microphoneRowID);

                // Baselines from rows that share a serial all land on the same merged Microphone.
                microphone.Baselines.Add(
                    new MicrophoneBaseline
                    {
                        Baseline = this.HandleNull<double>(r["Baseline"]),
                        Calibration = this.HandleNull<double>(r["Calibration"]),
                        Frequency = frequency
                    });

                SetStageElementProgress(logger, i++);
            }

            // Written only after the baseline loop, so each Microphone already holds its baselines
            // when it is saved.
            ResultsDB.Instance.UpdateMicrophoneList(microphones);

            SetStageStatusText(logger, Translate(logger, "Converting session data"), stageCounter++);
            EF5DataTable tbl_Session = ds.Tables["tbl_Session"];
            List<Session> sessions = new List<Session>();
            SetElementProgressLimits(logger, 0, tbl_Session.Rows.Count);
            // Created once for the whole session table. Its Update result, not the raw speaker ID,
            // is what the session is validated against and linked to.
            ManageInvalidIDs<int> invalidSpeakerIDMgr = new ManageInvalidIDs<int>();
            i = 0;
            foreach (EF5DataRow r in tbl_Session.Rows)
            {
                int leftMicrophoneID = this.HandleNull<int>(r["LeftMicrophoneID"]);
                int rightMicrophoneID = this.HandleNull<int>(r["RightMicrophoneID"]);
                int speakerID = this.HandleNull<int>(r["SpeakerID"]);
                // An unknown speaker ID is replaced before validation. If exactly one distinct
                // speaker serial exists, the session takes that speaker's first old ID. Otherwise
                // it takes the placeholder's ID.
                if (speakerLookup.ContainsKey(speakerID) == false)
                {
                    if (speakerCountFromDatabase == 1)
                    {
                        // Enumerates speakerLookup and takes its first key. With one distinct
                        // speaker, every key points to the same Speaker, so any key gives the same
                        // Id.
                        speakerID = speakerLookup.First().Key;
                    }
                    else
                    {
                        // Zero, negative and unmatched IDs all end up here when zero or several
                        // distinct speakers exist. The placeholder is therefore created on the
                        // first such session.
                        speakerID = GetUnknownSpeaker(speakerLookup, speakerDictionary);
                    }
                }

                int managedSpeakerID = invalidSpeakerIDMgr.Update(speakerID, tbl_Session.Rows, "SpeakerID");

                // Any nonpositive microphone ID or managed speaker ID aborts the whole conversion.
                // The message reports the speaker first, then left, then right, so only one cause
                // is named even when several apply.
                if (leftMicrophoneID <= 0 || rightMicrophoneID <= 0 || managedSpeakerID <= 0)
                {
                    string error = "Error";
                    if (managedSpeakerID <= 0)
                        error = Translate(logger, string.Format("Invalid speaker ID: '{0}'.", managedSpeakerID));
                    else if (leftMicrophoneID <= 0)
                        error = Translate(logger, string.Format("Invalid left microphone ID: '{0}'.", leftMicrophoneID));
                    else if (rightMicrophoneID <= 0)
                        error = Translate(logger, string.Format("Invalid right microphone ID: '{0}'.", rightMicrophoneID));
                    // The support note and a newline are appended to every error, including the
                    // untranslated "Error" fallback.
                    error += "  " + Translate(logger, "Please contact customer support for assistance.") + Environment.NewLine;
                    SetStageStatusText(logger, error, 0);
                    Console.WriteLine(error);
                    // Exit code 4 is set before the throw, so the process reports this failure
                    // even if the exception is caught further up.
                    Environment.ExitCode = 4;
                    throw new Exception(error);
                }

                // Duration is stored as ticks, which are 100-nanosecond units, so 600000000 gives
                // one minute. The microphone IDs go through the old-ID-to-serial chain and link to
                // the merged Microphone. A positive ID absent from the microphone table throws
                // KeyNotFoundException.
                var newSession = new Session
                {
                    CompanyGuid = companyLookup[this.HandleNull<int>(r["CompanyID"])].Id,
                    ApplicationId = SynchronizationDALManager.Instance.ApplicationId,
                    Duration = new TimeSpan(this.HandleNull<long>(r["Duration"])),
                    EmployeeID = employeeLookup[this.HandleNull<int>(r["EmployeeID"])].Id,
                    LeftMicrophoneCalibrationDate = this.HandleNull<DateTime>(r["LeftMicrophoneCalibrationDate"]),
                    LeftMicrophoneID = FindMicrophoneFromOldMicrophoneID(microphoneSNLookup, microphoneLookupBySN, leftMicrophoneID).Id,
                    LeftMicrophoneMeasurementSensitivity = this.HandleNull<double>(r["LeftMicrophoneMeasurementSensitivity"]),
                    LeftMicrophoneReferenceSensitivity = this.HandleNull<double>(r["LeftMicrophoneReferenceSensitivity"]),
                    LeftMicrophoneSerialNumber = this.HandleNull<string>(r["LeftMicrophoneSerialNumber"]),
                    OperatorID = operatorLookup[this.HandleNull<int>(r["OperatorID"])].Id,
                    PCBInspectionDate = this.HandleNull<DateTime>(r["PCBInspectionDate"]),
                    PCBSerialNumber = this.HandleNull<string>(r["PCBSerialNumber"]),
                    RightMicrophoneCalibrationDate = this.HandleNull<DateTime>(r["RightMicrophoneCalibrationDate"]),
                    RightMicrophoneID = FindMicrophoneFromOldMicrophoneID(microphoneSNLookup, microphoneLookupBySN, rightMicrophoneID).Id,
                    RightMicrophoneMeasurementSensitivity = this.HandleNull<double>(r["RightMicrophoneMeasurementSensitivity"]),
                    RightMicrophoneReferenceSensitivity = this.HandleNull<double>(r["RightMicrophoneReferenceSensitivity"]),
                    RightMicrophoneSerialNumber = this.HandleNull<string>(r["RightMicrophoneSerialNumber"]),
                    SoftwareVersion = this.HandleNull<string>(r["SoftwareVersion"]),
                    SpeakerID = speakerLookup[managedSpeakerID].Id,
                    VisitDate = this.HandleNull<DateTime>(r["VisitDate"])
                };
                sessions.Add(newSession);

                // Fit tests link to sessions through this lookup, so a duplicate SessionID makes
                // Add throw.
                sessionLookup.Add(this.HandleNull<int>(r["SessionID"]), newSession);

                SetStageElementProgress(logger, i++);
            }

            ResultsDB.Instance.SessionListUpdate(sessions);

            SetStageStatusText(logger, Translate(logger, "Converting fit test data"), stageCounter++);
            EF5DataTable tbl_FitTest = ds.Tables["tbl_FitTest"];
            List<FitTest> fitTests = new List<FitTest>();
            SetElementProgressLimits(logger, 0, tbl_FitTest.Rows.Count);
            i = 0;
            foreach (EF5DataRow r in tbl_FitTest.Rows)
            {
                // A fit test whose SessionID has no session row throws KeyNotFoundException.
                var session = sessionLookup[this.HandleNull<int>(r["SessionID"])];

                // CompanyGuid and EmployeeId are copied from the parent session rather than read
                // from the fit test row, so they always match that session.
                var newFitTest = new FitTest
                {
                    ApplicationId = SynchronizationDALManager.Instance.ApplicationId,
                    Exposure = this.HandleNull<double>(r["Exposure"]),
                    IsAssigned = this.HandleNull<bool>(r["IsAssigned"]),
                    IsBaseline = this.HandleNull<bool>(r["IsBaseline"]),
                    LeftProductID = Convert.ToInt64(this.HandleNull<int>(r["LeftProductID"])),
                    MaxAttenuatedExposure = this.HandleNull<double>(r["MaxAttenuatedExposure"]),
                    MinAttenuatedExposure = this.HandleNull<double>(r["MinAttenuatedExposure"]),
                    RecommendedFilterLeftID = Convert.ToInt64(this.HandleNull<int>(r["RecommendedFilterLeftID"])),
                    RecommendedFilterRightID = Convert.ToInt64(this.HandleNull<int>(r["RecommendedFilterRightID"])),
                    ResultStatus = (FitTestStatus)this.HandleNull<int>(r["ResultStatus"]),
                    RightProductID = Convert.ToInt64(this.HandleNull<int>(r["RightProductID"])),
                    SelectedFilterLeftID = Convert.ToInt64(this.HandleNull<int>(r["SelectedFilterLeftID"])),
                    SelectedFilterRightID = Convert.ToInt64(this.HandleNull<int>(r["SelectedFilterRightID"])),
                    SessionID = session.Id,
                    CompanyGuid = session.CompanyGuid,
                    EmployeeId = session.EmployeeID,
                    SizeLeftID = Convert.ToInt64(this.HandleNull<int>(r["SizeLeftID"])),
                    SizeRightID = Convert.ToInt64(this.HandleNull<int>(r["SizeRightID"])),
                    VisitDate = this.HandleNull<DateTime>(r["VisitDate"]),
                    VisitNotes = this.HandleNull<string>(r["VisitNotes"]),
                    VolumeSpeaker = this.HandleNull<byte>(r["VolumeSpeaker"])
                };

                // A failed SKU lookup leaves an empty SKU and prints the message to the console.
                // The row is still converted, and each side is handled on its own.
                try { newFitTest.LeftProductSKU = ProductsDB.Instance.ProductGetSKU(newFitTest.LeftProductID); }
                catch (Exception ex)
                {
                    newFitTest.LeftProductSKU = string.Empty;
                    Console.WriteLine("Exception caught. " + ex.Message);
                }
                try { newFitTest.RightProductSKU = ProductsDB.Instance.ProductGetSKU(newFitTest.RightProductID); }
                catch (Exception ex)
                {
                    newFitTest.RightProductSKU = string.Empty;
                    Console.WriteLine("Exception caught. " + ex.Message);
                }

                fitTests.Add(newFitTest);

                // The fit tests stay in memory in this lookup so that the filtered-results and
                // OB-data loops can attach data to the same objects before anything is written.
                fitTestLookup.Add(this.HandleNull<int>(r["fitTestID"]), newFitTest);

                SetStageElementProgress(logger, i++);
            }

            SetStageStatusText(logger, Translate(logger, "Converting fit test data"), stageCounter++);
            EF5DataTable tbl_FilteredResults = ds.Tables["tbl_FilteredResults"];
            SetElementProgressLimits(logger, 0, tbl_FilteredResults.Rows.Count);
            i = 0;
            foreach (EF5DataRow r in tbl_FilteredResults.Rows)
            {
                // Each row replaces the whole FilteredResults of its fit test. If two rows share a
                // FitTestID, the later row wins. A FitTestID with no fit test throws
                // KeyNotFoundException.
                var fitTest = fitTestLookup[this.HandleNull<int>(r["FitTestID"])];

                fitTest.FilteredResults = new FilteredResults
                {
                    F_PAR_L = this.HandleNull<double>(r["F_PAR_L"]),
                    U_F_PAR_L = this.HandleNull<double>(r["U_F_PAR_L"]),
                    OUTCOME_L = this.HandleNull<double>(r["OUTCOME_L"]),
                    SEAL_L = this.HandleNull<double>(r["SEAL_L"]),
                    F_PAR_R = this.HandleNull<double>(r["F_PAR_R"]),
                    U_F_PAR_R = this.HandleNull<double>(r["U_F_PAR_R"]),
                    OUTCOME_R = this.HandleNull<double>(r["OUTCOME_R"]),
                    SEAL_R = this.HandleNull<double>(r["SEAL_R"]),
                    F_PAR_B = this.HandleNull<double>(r["F_PAR_B"]),
                    U_F_PAR_B = this.HandleNull<double>(r["U_F_PAR_B"]),
                    OUTCOME_B = this.HandleNull<double>(r["OUTCOME_B"]),
                    U_F_PAR_LAB_B = this.HandleNull<double>(r["U_F_PAR_LAB_B"]),
                    L_RMS_SPLX_Z = this.HandleNull<float>(r["L_RMS_SPLX_Z"]),
                    L_RMS_SPLY_Z = this.HandleNull<float>(r["L_RMS_SPLY_Z"]),
                    R_RMS_SPLX_Z = this.HandleNull<float>(r["R_RMS_SPLX_Z"]),
                    R_RMS_SPLY_Z = this.HandleNull<float>(r["R_RMS_SPLY_Z"]),
                    L_RMS_SPLX_A = this.HandleNull<float>(r["L_RMS_SPLX_A"]),
                    L_RMS_SPLY_A = this.HandleNull<float>(r["L_RMS_SPLY_A"]),
                    R_RMS_SPLX_A = this.HandleNull<float>(r["R_RMS_SPLX_A"]),
                    R_RMS_SPLY_A = this.HandleNull<float>(r["R_RMS_SPLY_A"]),
                    L_RMS_SPLX_C = this.HandleNull<float>(r["L_RMS_SPLX_C"]),
                    L_RMS_SPLY_C = this.HandleNull<float>(r["L_RMS_SPLY_C"]),
                    R_RMS_SPLX_C = this.HandleNull<float>(r["R_RMS_SPLX_C"]),
                    R_RMS_SPLY_C = this.HandleNull<float>(r["R_RMS_SPLY_C"]),
                    SPLValidationResults = this.HandleNull<int>(r["SPLValidationResults"]),
                    CoherenceValidationResults = this.HandleNull<int>(r["CoherenceValidationResults"]),
                    MinimumSPLToForceError = this.HandleNull<double>(r["MinimumSPLToForceError"]),
                    MinimumSPLToForceRetryFitTest = this.HandleNull<double>(r["MinimumSPLToForceRetryFitTest"])
                };

                SetStageElementProgress(logger, i++);
            }

            // OB data rows are handled the same way as filtered results: one object per row,
            // assigned to the matching fit test. A later row for the same FitTestID replaces an
            // earlier one.
            EF5DataTable tbl_OB_Data = ds.Tables["tbl_OB_Data"];
            SetElementProgressLimits(logger, 0, tbl_OB_Data.Rows.Count);
            i = 0;
            foreach (EF5DataRow r in tbl_OB_Data.Rows)
            {
                var fitTest = fitTestLookup[this.HandleNull<int>(r["FitTestID"])];

                fitTest.OB_Data = new OB_Data
                {
                    L_SPL_MEAS_125 = this.HandleNull<double>(r["L_SPL_MEAS_125"]),
                    L_SPL_MEAS_250 = this.HandleNull<double>(r["L_SPL_MEAS_250"]),
                    L_SPL_MEAS_500 = this.HandleNull<double>(r["L_SPL_MEAS_500"]),
                    L_SPL_MEAS_1000 = this.HandleNull<double>(r["L_SPL_MEAS_1000"]),
                    L_SPL_MEAS_2000 = this.HandleNull<double>(r["L_SPL_MEAS_2000"]),
                    L_SPL_MEAS_4000 = this.HandleNull<double>(r["L_SPL_MEAS_4000"]),
                    L_SPL_MEAS_8000 = this.HandleNull<double>(r["L_SPL_MEAS_8000"]),
                    L_SPL_REF_125 = this.HandleNull<double>(r["L_SPL_REF_125"]),
                    L_SPL_REF_250 = this.HandleNull<double>(r["L_SPL_REF_250"]),
                    L_SPL_REF_500 = this.HandleNull<double>(r["L_SPL_REF_500"]),
                    L_SPL_REF_1000 = this.HandleNull<double>(r["L_SPL_REF_1000"]),
                    L_SPL_REF_2000 = this.HandleNull<double>(r["L_SPL_REF_2000"]),
                    L_SPL_REF_4000 = this.HandleNull<double>(r["L_SPL_REF_4000"]),
                    L_SPL_REF_8000 = this.HandleNull<double>(r["L_SPL_REF_8000"]),
                    L_PAR_125 = this.HandleNull<double>(r["L_PAR_125"]),
                    L_PAR_250 = this.HandleNull<double>(r["L_PAR_250"]),
                    L_PAR_500 = this.HandleNull<double>(r["L_PAR_500"]),
                    L_PAR_1000 = this.HandleNull<double>(r["L_PAR_1000"]),
                    L_PAR_2000 = this.HandleNull<double>(r["L_PAR_2000"]),
                    L_PAR_4000 = this.HandleNull<double>(r["L_PAR_4000"]),
                    L_PAR_8000 = this.HandleNull<double>(r["L_PAR_8000"]),
                    L_UNC_125 = this.HandleNull<double>(r["L_UNC_125"]),
                    L_UNC_250 = this.HandleNull<double>(r["L_UNC_250"]),
                    L_UNC_500 = this.HandleNull<double>(r["L_UNC_500"]),
                    L_UNC_1000 = this.HandleNull<double>(r["L_UNC_1000"]),
                    L_UNC_2000 = this.HandleNull<double>(r["L_UNC_2000"]),
                    L_UNC_4000 = this.HandleNull<double>(r["L_UNC_4000"]),
                    L_UNC_8000 = this.HandleNull<double>(r["L_UNC_8000"]),
                    L_H3_125 = this.HandleNull<double>(r["L_H3_125"]),
                    L_H3_250 = this.HandleNull<double>(r["L_H3_250"]),
                    L_H3_500 = this.HandleNull<double>(r["L_H3_500"]),
                    L_H3_1000 = this.HandleNull<double>(r["L_H3_1000"]),
                    L_H3_2000 = this.HandleNull<double>(r["L_H3_2000"]),
                    L_H3_4000 = this.HandleNull<double>(r["L_H3_4000"]),
                    L_H3_8000 = this.HandleNull<double>(r["L_H3_8000"]),
                    R_SPL_MEAS_125 = this.HandleNull<double>(r["R_SPL_MEAS_125"]),
                    R_SPL_MEAS_250 = this.HandleNull<double>(r["R_SPL_MEAS_250"]),
                    R_SPL_MEAS_500 = this.HandleNull<double>(r["R_SPL_MEAS_500"]),
                    R_SPL_MEAS_1000 = this.HandleNull<double>(r["R_SPL_MEAS_1000"]),
                    R_SPL_MEAS_2000 = this.HandleNull<double>(r["R_SPL_MEAS_2000"]),
                    R_SPL_MEAS_4000 = this.HandleNull<double>(r["R_SPL_MEAS_4000"]),
                    R_SPL_MEAS_8000 = this.HandleNull<double>(r["R_SPL_MEAS_8000"]),
                    R_SPL_REF_125 = this.HandleNull<double>(r["R_SPL_REF_125"]),
                    R_SPL_REF_250 = this.HandleNull<double>(r["R_SPL_REF_250"]),
                    R_SPL_REF_500 = this.HandleNull<double>(r["R_SPL_REF_500"]),
                    R_SPL_REF_1000 = this.HandleNull<double>(r["R_SPL_REF_1000"]),
                    R_SPL_REF_2000 = this.HandleNull<double>(r["R_SPL_REF_2000"]),
                    R_SPL_REF_4000 = this.HandleNull<double>(r["R_SPL_REF_4000"]),
                    R_SPL_REF_8000 = this.HandleNull<double>(r["R_SPL_REF_8000"]),
                    R_PAR_125 = this.HandleNull<double>(r["R_PAR_125"]),
                    R_PAR_250 = this.HandleNull<double>(r["R_PAR_250"]),
                    R_PAR_500 = this.HandleNull<double>(r["R_PAR_500"]),
                    R_PAR_1000 = this.HandleNull<double>(r["R_PAR_1000"]),
                    R_PAR_2000 = this.HandleNull<double>(r["R_PAR_2000"]),
                    R_PAR_4000 = this.HandleNull<double>(r["R_PAR_4000"]),
                    R_PAR_8000 = this.HandleNull<double>(r["R_PAR_8000"]),
                    R_UNC_125 = this.HandleNull<double>(r["R_UNC_125"]),
                    R_UNC_250 = this.HandleNull<double>(r["R_UNC_250"]),
                    R_UNC_500 = this.HandleNull<double>(r["R_UNC_500"]),
                    R_UNC_1000 = this.HandleNull<double>(r["R_UNC_1000"]),
                    R_UNC_2000 = this.HandleNull<double>(r["R_UNC_2000"]),
                    R_UNC_4000 = this.HandleNull<double>(r["R_UNC_4000"]),
                    R_UNC_8000 = this.HandleNull<double>(r["R_UNC_8000"]),
                    R_H3_125 = this.HandleNull<double>(r["R_H3_125"]),
                    R_H3_250 = this.HandleNull<double>(r["R_H3_250"]),
                    R_H3_500 = this.HandleNull<double>(r["R_H3_500"]),
                    R_H3_1000 = this.HandleNull<double>(r["R_H3_1000"]),
                    R_H3_2000 = this.HandleNull<double>(r["R_H3_2000"]),
                    R_H3_4000 = this.HandleNull<double>(r["R_H3_4000"]),
                    R_H3_8000 = this.HandleNull<double>(r["R_H3_8000"]),
                    B_PAR_125 = this.HandleNull<double>(r["B_PAR_125"]),
                    B_PAR_250 = this.HandleNull<double>(r["B_PAR_250"]),
                    B_PAR_500 = this.HandleNull<double>(r["B_PAR_500"]),
                    B_PAR_1000 = this.HandleNull<double>(r["B_PAR_1000"]),
                    B_PAR_2000 = this.HandleNull<double>(r["B_PAR_2000"]),
                    B_PAR_4000 = this.HandleNull<double>(r["B_PAR_4000"]),
                    B_PAR_8000 = this.HandleNull<double>(r["B_PAR_8000"]),
                    B_UNC_125 = this.HandleNull<double>(r["B_UNC_125"]),
                    B_UNC_250 = this.HandleNull<double>(r["B_UNC_250"]),
                    B_UNC_500 = this.HandleNull<double>(r["B_UNC_500"]),
                    B_UNC_1000 = this.HandleNull<double>(r["B_UNC_1000"]),
                    B_UNC_2000 = this.HandleNull<double>(r["B_UNC_2000"]),
                    B_UNC_4000 = this.HandleNull<double>(r["B_UNC_4000"]),
                    B_UNC_8000 = this.HandleNull<double>(r["B_UNC_8000"]),
                    L_COH_125 = this.HandleNull<double>(r["L_COH_125"]),
                    L_COH_250 = this.HandleNull<double>(r["L_COH_250"]),
                    L_COH_500 = this.HandleNull<double>(r["L_COH_500"]),
                    L_COH_1000 = this.HandleNull<double>(r["L_COH_1000"]),
                    L_COH_2000 = this.HandleNull<double>(r["L_COH_2000"]),
                    L_COH_4000 = this.HandleNull<double>(r["L_COH_4000"]),
                    L_COH_8000 = this.HandleNull<double>(r["L_COH_8000"]),
                    R_COH_125 = this.HandleNull<double>(r["R_COH_125"]),
                    R_COH_250 = this.HandleNull<double>(r["R_COH_250"]),
                    R_COH_500 = this.HandleNull<double>(r["R_COH_500"]),
                    R_COH_1000 = this.HandleNull<double>(r["R_COH_1000"]),
                    R_COH_2000 = this.HandleNull<double>(r["R_COH_2000"]),
                    R_COH_4000 = this.HandleNull<double>(r["R_COH_4000"]),
                    R_COH_8000 = this.HandleNull<double>(r["R_COH_8000"])
                };

                SetStageElementProgress(logger, i++);
            }

            // Fit tests are written last, after both attachment loops, so FilteredResults and
            // OB_Data are included. Fit tests with no matching rows keep whatever default those
            // properties have.
            ResultsDB.Instance.FitTestListUpdate(fitTests);
        }

        /// <summary>
        /// Resolves an old microphone row ID in two steps: ID to serial number, then serial number
        /// to the merged Microphone. An ID that is missing from either dictionary throws
        /// KeyNotFoundException.
        /// </summary>
        private static Microphone FindMicrophoneFromOldMicrophoneID(Dictionary<int, string> microphoneSNLookup, Dictionary<string, Microphone> microphoneLookupBySN, int microphoneRowID)
        {
            string microphoneSN = microphoneSNLookup[microphoneRowID];
            Microphone microphone = microphoneLookupBySN[microphoneSN];
            return microphone;
        }
    }
}
