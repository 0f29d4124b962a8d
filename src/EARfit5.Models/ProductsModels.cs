namespace EARfit5.Models
{
    /// <summary>The kind of a product, stored as an integer in Tbl_Product.</summary>
    public enum ProductTypes
    {
    }

    /// <summary>Whether the filters of a factory product are integral to it or not.</summary>
    public enum FactoryProductFilterTypes
    {
        Integral,
        NonIntegral
    }

    /// <summary>The small and large pictures of a catalogue item, converted from Tbl_ProductImages.</summary>
    public class ProductImage : BaseModel<long>
    {
        public byte[] ImageSmall { get; set; }
        public byte[] ImageLarge { get; set; }
    }

    /// <summary>A filter of the catalogue, converted from Tbl_Filters.</summary>
    public class Filter : BaseModel<long>
    {
        public string LanguageDBField { get; set; }
        public string DefaultCaption { get; set; }
        public int ImageID { get; set; }
    }

    /// <summary>The factory limits of a microphone at one vector index, converted from Tbl_Microphonefactorylimits.</summary>
    public class MicrophoneFactoryLimits : BaseModel<long>
    {
        public int VectorIndex { get; set; }
        public float FactoryMin { get; set; }
        public float FactoryMax { get; set; }
        public float BaselineVariability { get; set; }
    }

    /// <summary>A microphone verification value at one frequency, converted from Tbl_MicrophoneVerificationParameters.</summary>
    public class MicrophoneVerificationParameters : BaseModel<long>
    {
        public int Frequency { get; set; }
        public float Value { get; set; }
    }

    /// <summary>A family of products, converted from Tbl_ProductFamily.</summary>
    public class ProductFamily : BaseModel<long>
    {
        public bool IsEarmuffsFamily { get; set; }
        public string LanguageDBField { get; set; }
        public string DefaultCaption { get; set; }
        public bool Deleted { get; set; }
        public int ImageID { get; set; }
    }

    /// <summary>A product of the catalogue, converted from Tbl_Product.</summary>
    public class Product : BaseModel<long>
    {
        public string LanguageDBField { get; set; }
        public string DefaultCaption { get; set; }
        public int FamilyID { get; set; }
        public bool Deleted { get; set; }
        public int ImageID { get; set; }
        public int SortOrder { get; set; }
        public ProductTypes ProductType { get; set; }
        public int ReplacedBy { get; set; }
        public string ProductSKU { get; set; }
        public float ProductNRR { get; set; }
    }

    /// <summary>Links a product to a portfolio, converted from Tbl_ProductByPortfolio.</summary>
    public class ProductByPortfolio : BaseModel<long>
    {
        public int PortfolioID { get; set; }
        public int ProductID { get; set; }
    }

    /// <summary>A test plug, converted from Tbl_TestPlugs.</summary>
    public class TestPlug : BaseModel<long>
    {
        public string LanguageDBField { get; set; }
        public string DefaultCaption { get; set; }
        public int ImageID { get; set; }
    }

    /// <summary>The factory data of a product used to compute its fit, converted from Tbl_ProductFactoryInfo.</summary>
    public class ProductFactoryInfo : BaseModel<long>
    {
        public string LanguageDBField { get; set; }
        public int TestPlugID { get; set; }
        public double[] U_Fit { get; set; }
        public double WeibullAConstant { get; set; }
        public double WeibullBConstant { get; set; }
        public double[] Compensation { get; set; }
        public double SEAL_LIMIT { get; set; }
        public double BlockedProbePar { get; set; }
        public double[] BlockedProbeOBPar { get; set; }
        public double MinimumPARThatMakesSense { get; set; }
        public double MaximumPARDifferenceBetweenEars { get; set; }
        public double U_Measurement { get; set; }
        public double U_Fit_B { get; set; }
    }

    /// <summary>The PAR data of a factory product with one filter, converted from Tbl_ProductPARData.</summary>
    public class ProductPARData : BaseModel<long>
    {
        public int FactoryProductID { get; set; }
        public int FilterID { get; set; }
        public double[] U_F_OB_PAR { get; set; }
        public double[] ATT_DAMPER { get; set; }
        public FactoryProductFilterTypes FactoryProductFilterType { get; set; }
    }

    /// <summary>A product size, converted from Tbl_Size.</summary>
    public class Size : BaseModel<long>
    {
        public string LanguageDBField { get; set; }
        public string DefaultCaption { get; set; }
    }

    /// <summary>Links a product and a size to a factory product, converted from Tbl_ProductSize.</summary>
    public class ProductSize : BaseModel<long>
    {
        public int ProductID { get; set; }
        public int SizeID { get; set; }
        public int FactoryProductID { get; set; }
    }

    /// <summary>The setup attenuation at one frequency, converted from Tbl_SetupAttenuation.</summary>
    public class SetupAttenuation : BaseModel<long>
    {
        public int Frequency { get; set; }
        public float Value { get; set; }
    }

    /// <summary>Simulated left and right levels, converted from Tbl_SimulationData.</summary>
    public class SimulationData : BaseModel<long>
    {
        public float L_Reference { get; set; }
        public float L_Measurement { get; set; }
        public float L_PH3 { get; set; }
        public float L_BaselineH3 { get; set; }
        public float R_Reference { get; set; }
        public float R_Measurement { get; set; }
        public float R_PH3 { get; set; }
        public float R_BaselineH3 { get; set; }
    }

    /// <summary>The parameters of a fit test or verification, converted from Tbl_TestParameters.</summary>
    public class TestParameters : BaseModel<long>
    {
        public bool IsVerification { get; set; }
        public byte VolumeSpeaker { get; set; }
        public int NumTimeFrames { get; set; }
        public double MinSPL { get; set; }
        public byte RetryVolumeSpeaker { get; set; }
        public double MinimumSPLToForceError { get; set; }
        public double MinimumSPLToForceRetryFitTest { get; set; }
        public int PerformCOHTesting { get; set; }
        public double COHThreshold { get; set; }
        public int VerificationTimeoutMinutes { get; set; }
        public int VerificationMaxFitTests { get; set; }
    }
}
