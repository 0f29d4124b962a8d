/*
 * The models of the results store. Each top-level class is a BaseModel<Guid>, and its Id is its
 * key in ResultsDB, where an Id of Guid.Empty makes the list update insert the item under a new
 * Guid. SpeakerHistory, MicrophoneMeasurement, MicrophoneBaseline and FilteredResults have no Id
 * and derive from nothing, so they live only inside the document of the model that holds them. A
 * Speaker or Microphone gathers the legacy rows that share a serial number into one document with
 * a list of records. A FitTest carries its FilteredResults as one nested value.
 */
using System;
using System.Collections.Generic;

namespace EARfit5.Models
{
    /// <summary>The result status of a fit test, stored as an integer in tbl_FitTest.</summary>
    public enum FitTestStatus
    {
    }

    /// <summary>The verification status of a microphone measurement, stored as an integer in tbl_Microphone.</summary>
    public enum MicrophoneVerificationStatus
    {
    }

    /// <summary>A client company with its employee labels, converted from tbl_Company.</summary>
    public class Company : BaseModel<Guid>
    {
        /// <summary>
        /// Fills the name and the three employee labels. Every other property, Id included, keeps
        /// its default, so the Id stays Guid.Empty until a store update gives it one.
        /// </summary>
        public Company(string name, string employeeIDLabel, string sectionLabel, string functionLabel)
        {
            Name = name;
            EmployeeIDLabel = employeeIDLabel;
            EmployeeSectionLabel = sectionLabel;
            EmployeeFunctionLabel = functionLabel;
        }

        /// <summary>
        /// Private and empty, so code outside the class can build a Company only through the
        /// four-argument constructor.
        /// </summary>
        private Company()
        {
        }

        public Guid ApplicationId { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string StateProvince { get; set; }
        public string PostalZIP { get; set; }
        public long CountryID { get; set; }
        public bool Deleted { get; set; }
        public string EmployeeIDLabel { get; set; }
        public string EmployeeSectionLabel { get; set; }
        public string EmployeeFunctionLabel { get; set; }
        /// <summary>
        /// FitTest has properties of the same names, held in its own document, so a change here
        /// leaves stored fit tests as they were.
        /// </summary>
        public double MaxAttenuatedExposure { get; set; }
        public double MinAttenuatedExposure { get; set; }
    }

    /// <summary>A person who runs fit tests, converted from tbl_Operator.</summary>
    public class Operator : BaseModel<Guid>
    {
        public Guid ApplicationId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// The company is kept as text here, not as a Guid like Employee's CompanyGuid.
        /// </summary>
        public string Company { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string StateProvince { get; set; }
        public string PostalZIP { get; set; }
        public long CountryID { get; set; }
        public long IndustryID { get; set; }
        public string Telephone { get; set; }
        public string Cellphone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>An employee of a company who is fit tested, converted from tbl_Employee.</summary>
    public class Employee : BaseModel<Guid>
    {
        public Guid ApplicationId { get; set; }
        public Guid CompanyGuid { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Number { get; set; }
        public string Section { get; set; }
        public string Function { get; set; }
        public double Exposure { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>One inspection record of a speaker with its firmware versions, from a tbl_Speaker row.</summary>
    public class SpeakerHistory
    {
        /// <summary>
        /// One record per legacy row of the speaker, kept in the list of the Speaker that shares
        /// its serial number.
        /// </summary>
        public DateTime InspectionDate { get; set; }
        public string DSP_FirmwareVersion { get; set; }
        public string SSL_FirmwareVersion { get; set; }
        public string USB_FirmwareVersion { get; set; }
    }

    /// <summary>A speaker identified by its serial number, merged from the tbl_Speaker rows that share it.</summary>
    public class Speaker : BaseModel<Guid>
    {
        public Guid ApplicationId { get; set; }
        public string SpeakerSN { get; set; }
        /// <summary>
        /// No constructor fills this list, so a Speaker made with new holds null here until a list
        /// is assigned, unlike Microphone's two lists.
        /// </summary>
        public List<SpeakerHistory> SpeakerHistoryList { get; set; }
    }

    /// <summary>One calibration and verification record of a microphone, from a tbl_Microphone row.</summary>
    public class MicrophoneMeasurement
    {
        public double ReferenceMicrophoneSensitivity { get; set; }
        public double MeasurementMicrophoneSensitivity { get; set; }
        public DateTime CalibrationDate { get; set; }
        public DateTime BaselineCaptured { get; set; }
        public DateTime LastVerificationDate { get; set; }
        /// <summary>
        /// Both are nullable, so a measurement can carry no verification status or outcome at all,
        /// which differs from a default value.
        /// </summary>
        public MicrophoneVerificationStatus? VerificationStatus { get; set; }
        public bool? HasVerificationPassed { get; set; }
        public double Verify_RMS_SPLX_Z { get; set; }
        public double Verify_RMS_SPLY_Z { get; set; }
        /// <summary>
        /// The arrays are stored in the document as they are. Each is null when not set, and empty
        /// only when given an empty array.
        /// </summary>
        public double[] SPL_REF_OB { get; set; }
        public double[] SPL_MEAS_OB { get; set; }
        public double[] H3_OB { get; set; }
    }

    /// <summary>The baseline and calibration of a microphone at one frequency, converted from tbl_MicrophoneBaseline.</summary>
    public class MicrophoneBaseline
    {
        public int Frequency { get; set; }
        public double Baseline { get; set; }
        public double Calibration { get; set; }
    }

    /// <summary>A microphone identified by its serial number, merged from the tbl_Microphone rows that share it.</summary>
    public class Microphone : BaseModel<Guid>
    {
        /// <summary>
        /// Starts both lists empty, so the first measurement or baseline can be added with no null
        /// check. For example, new Microphone("A1") has MicrophoneSN "A1" and two lists of zero
        /// items.
        /// </summary>
        public Microphone(string serialNumber)
        {
            MicrophoneSN = serialNumber;
            Measurements = new List<MicrophoneMeasurement>();
            Baselines = new List<MicrophoneBaseline>();
        }

        /// <summary>
        /// Chains to the public constructor with a null serial number, so a Microphone made here
        /// also starts with two empty lists.
        /// </summary>
        private Microphone()
            : this(null)
        {
        }

        public Guid ApplicationId { get; set; }
        public string MicrophoneSN { get; set; }
        public int FitTestCount { get; set; }
        public List<MicrophoneMeasurement> Measurements { get; set; }
        public List<MicrophoneBaseline> Baselines { get; set; }
    }

    /// <summary>A test session of an employee with its equipment, converted from tbl_Session.</summary>
    public class Session : BaseModel<Guid>
    {
        public Guid ApplicationId { get; set; }
        public Guid CompanyGuid { get; set; }
        public Guid EmployeeID { get; set; }
        public Guid OperatorID { get; set; }
        public Guid SpeakerID { get; set; }
        public DateTime VisitDate { get; set; }
        public TimeSpan Duration { get; set; }
        public string SoftwareVersion { get; set; }
        public string PCBSerialNumber { get; set; }
        public DateTime PCBInspectionDate { get; set; }
        /// <summary>
        /// The session keeps this microphone's serial number, calibration date and sensitivities
        /// itself, beside the Guid of the Microphone document. Reading them therefore needs no
        /// search through that Microphone's Measurements.
        /// </summary>
        public Guid LeftMicrophoneID { get; set; }
        public string LeftMicrophoneSerialNumber { get; set; }
        public DateTime LeftMicrophoneCalibrationDate { get; set; }
        public double LeftMicrophoneMeasurementSensitivity { get; set; }
        public double LeftMicrophoneReferenceSensitivity { get; set; }
        /// <summary>
        /// Same layout as the left microphone.
        /// </summary>
        public Guid RightMicrophoneID { get; set; }
        public string RightMicrophoneSerialNumber { get; set; }
        public DateTime RightMicrophoneCalibrationDate { get; set; }
        public double RightMicrophoneMeasurementSensitivity { get; set; }
        public double RightMicrophoneReferenceSensitivity { get; set; }
    }

    /// <summary>The filtered results of a fit test, converted from tbl_FilteredResults.</summary>
    public class FilteredResults
    {
        /// <summary>
        /// Held only inside a FitTest document as its FilteredResults, which is null until a value
        /// is assigned.
        /// </summary>
        public double F_PAR_L { get; set; }
        public double U_F_PAR_L { get; set; }
        public double OUTCOME_L { get; set; }
        public double SEAL_L { get; set; }
        public double F_PAR_R { get; set; }
        public double U_F_PAR_R { get; set; }
        public double OUTCOME_R { get; set; }
        public double SEAL_R { get; set; }
        public double F_PAR_B { get; set; }
        public double U_F_PAR_B { get; set; }
        public double OUTCOME_B { get; set; }
        public double U_F_PAR_LAB_B { get; set; }
        public float L_RMS_SPLX_Z { get; set; }
        public float L_RMS_SPLY_Z { get; set; }
        public float R_RMS_SPLX_Z { get; set; }
        public float R_RMS_SPLY_Z { get; set; }
        public float L_RMS_SPLX_A { get; set; }
        public float L_RMS_SPLY_A { get; set; }
        public float R_RMS_SPLX_A { get; set; }
        public float R_RMS_SPLY_A { get; set; }
        public float L_RMS_SPLX_C { get; set; }
        public float L_RMS_SPLY_C { get; set; }
        public float R_RMS_SPLX_C { get; set; }
        public float R_RMS_SPLY_C { get; set; }
        public int SPLValidationResults { get; set; }
        public int CoherenceValidationResults { get; set; }
        /// <summary>
        /// TestParameters in the products store has limits of the same names. A later change there
        /// leaves these stored values as they are.
        /// </summary>
        public double MinimumSPLToForceError { get; set; }
        public double MinimumSPLToForceRetryFitTest { get; set; }
    }

    /// <summary>A fit test of one session with its products, filters and results, converted from tbl_FitTest.</summary>
    public class FitTest : BaseModel<Guid>
    {
        public Guid ApplicationId { get; set; }
        public Guid SessionID { get; set; }
        public Guid CompanyGuid { get; set; }
        public Guid EmployeeId { get; set; }
        public DateTime VisitDate { get; set; }
        public string VisitNotes { get; set; }
        public bool IsAssigned { get; set; }
        public bool IsBaseline { get; set; }
        public double Exposure { get; set; }
        public double MaxAttenuatedExposure { get; set; }
        public double MinAttenuatedExposure { get; set; }
        public long LeftProductID { get; set; }
        public long RightProductID { get; set; }
        public string LeftProductSKU { get; set; }
        public string RightProductSKU { get; set; }
        public long SizeLeftID { get; set; }
        public long SizeRightID { get; set; }
        public long RecommendedFilterLeftID { get; set; }
        public long RecommendedFilterRightID { get; set; }
        public long SelectedFilterLeftID { get; set; }
        public long SelectedFilterRightID { get; set; }
        public FitTestStatus ResultStatus { get; set; }
        public byte VolumeSpeaker { get; set; }
        /// <summary>
        /// Both results are nested in the FitTest document rather than kept in collections of their
        /// own.
        /// </summary>
        public FilteredResults FilteredResults { get; set; }
        public OB_Data OB_Data { get; set; }
    }
}
