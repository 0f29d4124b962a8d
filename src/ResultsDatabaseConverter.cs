/*
 * Builds the ordered schema upgrade for a results database as an array of change requests. The
 * requests add, rename, duplicate, retype, resize and drop columns, run one raw DELETE, and copy
 * values between tables through column mappings. BuildCommands assembles the array fresh on each
 * call. The only shared state is the read-only MinSQLTimeUtc date, used as a default for new date
 * columns. CreateNewGuid is handed to the generated-data requests as the value source for the new
 * UniqueID columns. Entries name columns that earlier entries create or rename, so the array's
 * order carries the dependencies between steps.
 */
using EarFit5NoSqlUpdate;
using System;

namespace EARfit5.ConvertSDFToNoSQL
{
    /// <summary>
    /// Holds no instance state and has only static methods, so callers use BuildCommands without
    /// constructing the class. Nothing here inspects the database, so the list never varies with
    /// the database's current schema. Only schemaName changes between calls, and it affects just
    /// the text of the DELETE statement.
    /// </summary>
    public class ResultsDatabaseConverter
    {
        /// <summary>
        /// Midnight on 1 January 1753 in UTC, the earliest value SQL Server's datetime type
        /// accepts. It is the default for the new date columns Tbl_Microphone.CalibrationDate and
        /// BaselineCaptured and for the left and right session microphone calibration dates.
        /// DateTime.MinValue, in year 1, would fall outside that type's range. As a static readonly
        /// field it is created once and shared by every call. DateTime is an immutable value type,
        /// so one request's use cannot change another's default. The inspection date columns use a
        /// separate fixed 2010 default instead.
        /// </summary>
        private static readonly DateTime MinSQLTimeUtc = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns the full list of upgrade steps on every call. schemaName is placed directly
        /// in front of the table name in the raw DELETE text, so it must be empty or end in its own
        /// separator. For example "dbo." gives "DELETE FROM dbo.[Tbl_MicrophoneBaseline] ...". The
        /// typed requests do not receive schemaName.
        /// </summary>
        public static DatabaseChangeRequest[] BuildCommands(string schemaName)
        {
            // Order matters because later entries name columns that earlier ones produce.
            // MicrophoneSensitivity becomes ReferenceMicrophoneSensitivity before that name is
            // duplicated into MeasurementMicrophoneSensitivity. VectorIndex becomes Frequency
            // before the DELETE filters on [Frequency]=8 and before Baseline is retyped and copied
            // to Calibration. Successful becomes ResultStatus as a bool and only then is retyped
            // to Int32. The Tbl_Session microphone columns and Tbl_Speaker.InspectionDate are
            // created before the mapping requests fill them. Moving any of these later steps ahead
            // of its source would leave it naming a column that does not exist yet.
            DatabaseChangeRequest[] updates = new DatabaseChangeRequest[] {
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Company", "MaxAttenuatedExposure", typeof(double), 0, false, 80.0, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Company", "MinAttenuatedExposure", typeof(double), 0, false, 0.0, true),
                new RenameDatabaseColumnRequest("Tbl_Microphone", "MicrophoneSensitivity", "ReferenceMicrophoneSensitivity", typeof(double), 0, false),
                new DuplicateDatabaseColumnRequest("Tbl_Microphone", "ReferenceMicrophoneSensitivity", "MeasurementMicrophoneSensitivity", typeof(double), 0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Microphone", "CalibrationDate", typeof(DateTime), 0, false, MinSQLTimeUtc, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Microphone", "BaselineCaptured", typeof(DateTime), 0, false, MinSQLTimeUtc, true),
                new RenameDatabaseColumnRequest("Tbl_MicrophoneBaseline", "VectorIndex", "Frequency", typeof(Int32), 0, false),
                new ExecuteGenericQueryRequest(String.Format("DELETE FROM {0}[Tbl_MicrophoneBaseline] WHERE [Frequency]=8", schemaName)), // Remove 8 kHz points
                new ChangeColumnTypeCommandRequest("Tbl_MicrophoneBaseline", "Baseline", typeof(double), 0, false),
                new DuplicateDatabaseColumnRequest("Tbl_MicrophoneBaseline", "Baseline", "Calibration", typeof(double), 0, false),

                // Removing the obsolete 16 kHz columns.
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "L_SPL_MEAS_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "L_SPL_REF_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "L_PAR_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "L_UNC_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "L_H3_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "R_SPL_MEAS_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "R_SPL_REF_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "R_PAR_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "R_UNC_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "R_H3_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "B_PAR_16000"),
                new DeleteDatabaseColumnRequest("Tbl_OB_Data", "B_UNC_16000"),

                // Auto-numbered ID that uniquely identifies each version results row.
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_VersionResults", "ID", typeof(int), 0, true, null, true),

                // Removing the obsolete TenantID data.
                new DeleteDatabaseColumnRequest("Tbl_VersionResults", "TenantID"),

                // Trying to squeeze as much into the note box length of 150 chars as possible.
                new ChangeColumnWidth("Tbl_VersionResults", "Notes", 150),

                // The speaker sensitivity is no longer measured or recorded.
                new DeleteDatabaseColumnRequest("Tbl_Speaker", "SpeakerSensitivity"),

                // Report firmware versions
                new RenameDatabaseColumnRequest("Tbl_Speaker", "SpeakerFirmwareVersion", "DSP_FirmwareVersion", typeof(string), 25, false),
                new ChangeColumnWidth("Tbl_Speaker", "DSP_FirmwareVersion", 25),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Speaker", "USB_FirmwareVersion", typeof(String), 25, false, String.Empty, true),

                // Report test results
                new RenameDatabaseColumnRequest("Tbl_FitTest", "Successful", "ResultStatus", typeof(bool), 0, false),
                new ChangeColumnTypeCommandRequest("Tbl_FitTest", "ResultStatus", typeof(Int32), 0, false),

                // ********************************** Translating Strings ******************************** 
                // Add database support for strings that the user needs to be able to change - i.e. employee labels
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Company", "EmployeeIDLabel", typeof(String), 150, false, "Employee ID", true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Company", "EmployeeSectionLabel", typeof(String), 150, false, "Section", true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Company", "EmployeeFunctionLabel", typeof(String), 150, false, "Function", true),

                // ********************************** Microphone Calibration Data ************************ 
                // Copying microphone data to the session table
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "LeftMicrophoneSerialNumber", typeof(string), 25, false, "", true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "LeftMicrophoneReferenceSensitivity", typeof(double), 0, false, 13.0, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "LeftMicrophoneMeasurementSensitivity", typeof(double), 0, false, 13.0, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "LeftMicrophoneCalibrationDate", typeof(DateTime), 0, false, MinSQLTimeUtc, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "RightMicrophoneSerialNumber", typeof(string), 25, false, "", true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "RightMicrophoneReferenceSensitivity", typeof(double), 0, false, 13.0, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "RightMicrophoneMeasurementSensitivity", typeof(double), 0, false, 13.0, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "RightMicrophoneCalibrationDate", typeof(DateTime), 0, false, MinSQLTimeUtc, true),

                // Performing the update of the microphone test values
                new ExecuteGenericMappingRequest(new UpdateMapping[] {
                    // Serial Number
                    new UpdateMapping()
                    {
                        // Each mapping copies FromOutputColumn from the row whose FromMappingColumn
                        // equals the target's ToMappingColumn. Left and right are separate entries
                        // because a session refers to two microphones by different ID columns.
                        FromTableName = "Tbl_Microphone",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "MicrophoneID",
                        ToMappingColumn = "LeftMicrophoneID",
                        FromOutputColumn = "MicrophoneSN",
                        ToOutputColumn = "LeftMicrophoneSerialNumber",
                    },
                    new UpdateMapping()
                    {
                        FromTableName = "Tbl_Microphone",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "MicrophoneID",
                        ToMappingColumn = "RightMicrophoneID",
                        FromOutputColumn = "MicrophoneSN",
                        ToOutputColumn = "RightMicrophoneSerialNumber",
                    },

                    // Reference Sensitivity
                    new UpdateMapping()
                    {
                        FromTableName = "Tbl_Microphone",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "MicrophoneID",
                        ToMappingColumn = "LeftMicrophoneID",
                        FromOutputColumn = "ReferenceMicrophoneSensitivity",
                        ToOutputColumn = "LeftMicrophoneReferenceSensitivity",
                    },
                    new UpdateMapping()
                    {
                        FromTableName = "Tbl_Microphone",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "MicrophoneID",
                        ToMappingColumn = "RightMicrophoneID",
                        FromOutputColumn = "ReferenceMicrophoneSensitivity",
                        ToOutputColumn = "RightMicrophoneReferenceSensitivity",
                    },

                    // Measurement Sensitivity
                    new UpdateMapping()
                    {
                        FromTableName = "Tbl_Microphone",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "MicrophoneID",
                        ToMappingColumn = "LeftMicrophoneID",
                        FromOutputColumn = "MeasurementMicrophoneSensitivity",
                        ToOutputColumn = "LeftMicrophoneMeasurementSensitivity",
                    },
                    new UpdateMapping()
                    {
                        FromTableName = "Tbl_Microphone",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "MicrophoneID",
                        ToMappingColumn = "RightMicrophoneID",
                        FromOutputColumn = "MeasurementMicrophoneSensitivity",
                        ToOutputColumn = "RightMicrophoneMeasurementSensitivity",
                    },

                    // Calibration Date
                    new UpdateMapping()
                    {
                        FromTableName = "Tbl_Microphone",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "MicrophoneID",
                        ToMappingColumn = "LeftMicrophoneID",
                        FromOutputColumn = "CalibrationDate",
                        ToOutputColumn = "LeftMicrophoneCalibrationDate",
                    },
                    new UpdateMapping()
                    {
                        FromTableName = "Tbl_Microphone",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "MicrophoneID",
                        ToMappingColumn = "RightMicrophoneID",
                        FromOutputColumn = "CalibrationDate",
                        ToOutputColumn = "RightMicrophoneCalibrationDate",
                    },
                }),

                // ********************************** Add FPGA Firmware to Speaker Table ************* 
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Speaker", "SSL_FirmwareVersion", typeof(string), 25, false, "", true),

                // ********************************** Adding UniqueID's to DB Table - Background Sync
                new CreateDatabaseColumnRequestWithGeneratedData("Tbl_Company", "UniqueID", typeof(Guid), 0, false ,"CompanyID", CreateNewGuid),
                new CreateDatabaseColumnRequestWithGeneratedData("Tbl_Employee", "UniqueID", typeof(Guid), 0, false ,"EmployeeID", CreateNewGuid),
                new CreateDatabaseColumnRequestWithGeneratedData("Tbl_Operator", "UniqueID", typeof(Guid), 0, false ,"OperatorID", CreateNewGuid),

                // ********************************** Removing the operator language column
                new DeleteDatabaseColumnRequest("Tbl_Operator", "LanguageID"),

                // ********************************** Adding data columns to reflect new inspection date
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Speaker", "InspectionDate", typeof(DateTime), 0, false, new DateTime(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc), true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "PCBSerialNumber", typeof(string), 25, false, String.Empty, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Session", "PCBInspectionDate", typeof(DateTime), 0, false, new DateTime(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc), true),

                // Performing the update of the session fields with the speaker data
                new ExecuteGenericMappingRequest(new UpdateMapping[] {
                    // Serial Number
                    new UpdateMapping()
                    {
                        // The speaker mappings match on a column named SpeakerID in both tables.
                        // The microphone mappings instead match one MicrophoneID against separate
                        // left and right ID columns, so here one entry per copied value is enough.
                        // The two entries copy SpeakerSN into PCBSerialNumber, and copy
                        // InspectionDate, created a few steps earlier, into PCBInspectionDate.
                        // Both session targets were added just before, with String.Empty and a
                        // 2010 date as their defaults.
                        FromTableName = "Tbl_Speaker",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "SpeakerID",
                        ToMappingColumn = "SpeakerID",
                        FromOutputColumn = "SpeakerSN",
                        ToOutputColumn = "PCBSerialNumber",
                    },

                    // Inspection Date
                    new UpdateMapping()
                    {
                        FromTableName = "Tbl_Speaker",
                        ToTableName = "Tbl_Session",
                        FromMappingColumn = "SpeakerID",
                        ToMappingColumn = "SpeakerID",
                        FromOutputColumn = "InspectionDate",
                        ToOutputColumn = "PCBInspectionDate",
                    },
                }),

                // ********************************** Limit employee string length to 255
                // Here limiting the employee field string lengths to within some refined bounds. The current sizes
                // are far greater than we need and make typing in information truly awkward.
                new ChangeColumnWidth("Tbl_Employee", "Number", 255),
                new ChangeColumnWidth("Tbl_Employee", "Section", 255),
                new ChangeColumnWidth("Tbl_Employee", "Function", 255),

                // ********************************** Limiting string field lengths to 127 to avoid SQL index overflow over ADO.net
                new ChangeColumnWidth("Tbl_Speaker", "SpeakerSN", 127),
                new ChangeColumnWidth("Tbl_Employee", "LastName", 127),
                new ChangeColumnWidth("Tbl_Employee", "FirstName", 127),

                // ********************************** Saving Coherence Data 
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "L_COH_125", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "L_COH_250", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "L_COH_500", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "L_COH_1000", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "L_COH_2000", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "L_COH_4000", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "L_COH_8000", typeof(Double), 0, false, 0.0, false),

                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "R_COH_125", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "R_COH_250", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "R_COH_500", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "R_COH_1000", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "R_COH_2000", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "R_COH_4000", typeof(Double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_OB_Data", "R_COH_8000", typeof(Double), 0, false, 0.0, false),

                // Microphone verification: Create data structure
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Microphone", "VerificationStatus", typeof(Int32), 0, false, null, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Microphone", "HasVerificationPassed", typeof(bool), 0, false, null, true),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Microphone", "Verify_RMS_SPLX_Z",typeof(double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Microphone", "Verify_RMS_SPLY_Z",typeof(double), 0, false, 0.0, false),

                // Move from XML saved fit test records to a column of its own.
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_FitTest", "VolumeSpeaker",typeof(byte), 0, false, 0, false),

                // Save success fail errors in db
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_FilteredResults", "SPLValidationResults",typeof(int), 0, false, 0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_FilteredResults", "CoherenceValidationResults",typeof(int), 0, false, 0, false),

                // Move SPL to diagnostics section under filter
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_FilteredResults", "MinimumSPLToForceError", typeof(double), 0, false, 0.0, false),
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_FilteredResults", "MinimumSPLToForceRetryFitTest", typeof(double), 0, false, 0.0, false),
                new DeleteDatabaseColumnRequest("Tbl_FitTest", "MinimumSPLToForceError"),
                new DeleteDatabaseColumnRequest("Tbl_FitTest", "MinimumSPLToForceRetryFitTest"),

                // Added column to microphone table to count the fit tests.
                new CreateDatabaseColumnRequestWithDefaultData("Tbl_Microphone", "FitTestCount", typeof(Int32), 0, false, 0, false),
            };

            // A new array, new request objects and new UpdateMapping arrays are built on every
            // call. A caller may therefore reorder, filter or keep the result without affecting
            // later calls. The length is fixed by the initializer and does not depend on
            // schemaName.
            return updates;
        }

        /// <summary>
        /// Row value generator passed as a method group to each
        /// CreateDatabaseColumnRequestWithGeneratedData for the UniqueID columns of Tbl_Company,
        /// Tbl_Employee and Tbl_Operator. It takes the row's values as object[] and returns object.
        /// rowData is ignored, so the result never depends on the row's CompanyID, EmployeeID or
        /// OperatorID named alongside it in those requests.
        /// </summary>
        static object CreateNewGuid(object[] rowData )
        {
            // Guid.NewGuid produces a random version 4 value on each call, so separate calls give
            // distinct identifiers with overwhelming probability. The Guid is returned boxed as
            // object, matching the typeof(Guid) column type declared in the three requests.
            return Guid.NewGuid();
        }
    }
}
