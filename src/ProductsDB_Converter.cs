/*
 * Reads every products table from the .sdf dataset into model lists. Each table section turns its
 * rows into models and passes the whole list to the matching ProductsDB.Instance update. Image
 * rows are kept in imageDictionary. Filters, families, products and test plugs use it to look up
 * their image and write it to disk through SaveImages, with a file name that FindName builds from
 * the caption. All image files go under BaseDB.BaseDatabaseDirectory, which the program entry sets
 * before conversion starts. Factory product and family IDs listed in the two static lists set
 * derived fields that are not read from the table.
 */
using EARfit5.Database;
using EARfit5.Models;
using EF5.DataTables;
using EF5.FileSecurity;
using BralaNex.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EARfit5.ConvertSDFToNoSQL
{
	public class ProductsDB_Converter : BaseDB_Converter
	{
		/// <summary>
		/// Factory product IDs checked by Contains in the PAR data section: 64 or 32 gives
		/// Integral, and any other ID gives NonIntegral.
		/// </summary>
		private readonly static List<int> ProductsWithIntegralFilters = new List<int>() { 64, 32 };
		/// <summary>
		/// Family IDs whose IsEarmuffsFamily is set to true. No source column is read for it, so
		/// only 6 qualifies.
		/// </summary>
		private readonly static List<int> FamiliesConsideredEarmuffs = new List<int>() { 6 };

		/// <summary>
		/// Forwards to the ProductsDB singleton, so a value set here changes the name the singleton
		/// itself uses afterwards.
		/// </summary>
		internal override string DatabaseName
		{
			get
			{
				return ProductsDB.Instance.DatabaseName;
			}
			set
			{
				ProductsDB.Instance.DatabaseName = value;
			}
		}

		internal override void Close()
		{
			ProductsDB.Instance.Close();
		}

		/// <summary>
		/// Swaps only the extension; for example "Products.nosql" becomes "Products.sdf". The
		/// singleton keeps that name afterwards. The bool result is what Program maps to exit code
		/// 0 or -2 when it runs without a window.
		/// </summary>
		public bool ConvertProductsDatabase(IAmConverterLogger logger)
		{
			this.DatabaseName = Path.ChangeExtension(ProductsDB.Instance.DatabaseName, ".sdf");
			return ConvertDatabase<long>(logger, true);
		}

		internal override void HandleVersionCheck(IAmConverterLogger logger, ConnectionPool pool)
		{
		}

		/// <summary>
		/// Images must be read before filters, families, products and test plugs, because those
		/// sections look up their ImageID in imageDictionary. Moving them earlier would make
		/// every lookup fail.
		/// </summary>
		internal override void ConvertDataSetToModels(IAmConverterLogger logger, EF5.DataTables.EF5DataSet ds)
		{
			#region Tbl_VersionProducts

			// Each section looks up its table by exact name and maps every row. The list keeps row
			// order.
			EF5DataTable sdfVersionProductTable = ds.Tables["Tbl_VersionProducts"];
			List<VersionProducts> productVersions = new List<VersionProducts>();

			foreach (EF5DataRow sdfRow in sdfVersionProductTable.Rows)
			{
				VersionProducts newVersion = new VersionProducts()
				{
					Major = HandleNull<int>(sdfRow["Major"]),
					Minor = HandleNull<int>(sdfRow["Minor"]),
					Notes = HandleNull<string>(sdfRow["Notes"])
				};

				productVersions.Add(newVersion);
			}

			// The whole list is handed over in one call per table, after all rows are read.
			ProductsDB.Instance.VersionListUpdate(productVersions);
			#endregion

			#region Tbl_ProductImages

			EF5DataTable sdfImageTable = ds.Tables["Tbl_ProductImages"];
			// Keyed by image ID so later sections can find an image from their own ImageID column.
			Dictionary<long, ProductImage> imageDictionary = new Dictionary<long, ProductImage>();
			List<ProductImage> images = new List<ProductImage>();

			foreach (EF5DataRow sdfRow in sdfImageTable.Rows)
			{
				ProductImage nextImage = new ProductImage();
				// ID columns are cast directly instead of going through HandleNull, so each row
				// must hold a value of the matching type here.
				nextImage.Id = (int)sdfRow["ImageID"];
				nextImage.ImageSmall = HandleNull<byte[]>(sdfRow["ImageSmall"]);
				nextImage.ImageLarge = HandleNull<byte[]>(sdfRow["ImageLarge"]);

				images.Add(nextImage);
				// Dictionary.Add throws ArgumentException if two rows share an ImageID, which
				// stops the conversion.
				imageDictionary.Add(nextImage.Id, nextImage);
			}

			ProductsDB.Instance.ProductImageListUpdate(images);
			#endregion

			#region Tbl_Filters

			EF5DataTable sdfFilterTable = ds.Tables["Tbl_Filters"];
			List<Filter> filters = new List<Filter>();

			foreach (EF5DataRow sdfRow in sdfFilterTable.Rows)
			{
				Filter nextFilter = new Filter();
				nextFilter.Id = (int)sdfRow["FilterID"];
				nextFilter.LanguageDBField = HandleNull<string>(sdfRow["LanguageDBField"]);
				nextFilter.DefaultCaption = HandleNull<string>(sdfRow["DefaultCaption"]);
				nextFilter.ImageID = (int)sdfRow["ImageID"];

				filters.Add(nextFilter);
				// The indexer throws KeyNotFoundException when a filter names an ImageID with no
				// image row. The same holds for families, products and test plugs below.
				var image = imageDictionary[nextFilter.ImageID];

				// Writes this filter's image files under Images/Filters, named after its caption
				// or language field.
				SaveImages("Filters", FindName(nextFilter.DefaultCaption, nextFilter.LanguageDBField), image);
			}

			ProductsDB.Instance.FilterListUpdate(filters);

			#endregion

			#region Tbl_Microphonefactorylimits

			EF5DataTable sdfMicrophonefactorylimitsTable = ds.Tables["Tbl_Microphonefactorylimits"];
			List<MicrophoneFactoryLimits> microphoneFactoryLimits = new List<MicrophoneFactoryLimits>();

			foreach (EF5DataRow sdfRow in sdfMicrophonefactorylimitsTable.Rows)
			{
				MicrophoneFactoryLimits nextMicrophoneFactoryLimits = new MicrophoneFactoryLimits();
				nextMicrophoneFactoryLimits.Id = (int)sdfRow["ID"];
				nextMicrophoneFactoryLimits.VectorIndex = HandleNull<int>(sdfRow["VectorIndex"]);
				nextMicrophoneFactoryLimits.FactoryMin = HandleNull<float>(sdfRow["FactoryMin"]);
				nextMicrophoneFactoryLimits.FactoryMax = HandleNull<float>(sdfRow["FactoryMax"]);
				nextMicrophoneFactoryLimits.BaselineVariability = HandleNull<float>(sdfRow["BaselineVariability"]);

				microphoneFactoryLimits.Add(nextMicrophoneFactoryLimits);
			}

			ProductsDB.Instance.MicrophoneFactoryLimitsListUpdate(microphoneFactoryLimits);
			#endregion

			#region Tbl_MicrophoneVerificationParameters

			EF5DataTable sdfMicrophoneVerificationParametersTable = ds.Tables["Tbl_MicrophoneVerificationParameters"];
			List<MicrophoneVerificationParameters> microphoneVerificationParameters = new List<MicrophoneVerificationParameters>();

			foreach (EF5DataRow sdfRow in sdfMicrophoneVerificationParametersTable.Rows)
			{
				MicrophoneVerificationParameters nextMicrophoneVerificationParameters = new MicrophoneVerificationParameters();
				nextMicrophoneVerificationParameters.Id = (int)sdfRow["ID"];
				nextMicrophoneVerificationParameters.Frequency = HandleNull<int>(sdfRow["Frequency"]);
				nextMicrophoneVerificationParameters.Value = HandleNull<float>(sdfRow["Value"]);

				microphoneVerificationParameters.Add(nextMicrophoneVerificationParameters);
			}

			ProductsDB.Instance.MicrophoneVerificationParametersListUpdate(microphoneVerificationParameters);
			#endregion

			#region Tbl_ProductFamily

			EF5DataTable sdfProductFamilyTable = ds.Tables["Tbl_ProductFamily"];
			List<ProductFamily> productFamilies = new List<ProductFamily>();

			foreach (EF5DataRow sdfRow in sdfProductFamilyTable.Rows)
			{
				var familyID = (int)sdfRow["FamilyID"];

				ProductFamily nextProductFamily = new ProductFamily();
				nextProductFamily.Id = familyID;
				// For example, familyID 6 gives true and 7 gives false.
				nextProductFamily.IsEarmuffsFamily = FamiliesConsideredEarmuffs.Contains(familyID);
				nextProductFamily.LanguageDBField = HandleNull<string>(sdfRow["LanguageDBField"]);
				nextProductFamily.DefaultCaption = HandleNull<string>(sdfRow["DefaultCaption"]);
				nextProductFamily.Deleted = HandleNull<bool>(sdfRow["Deleted"]);
				nextProductFamily.ImageID = (int)sdfRow["ImageID"];

				productFamilies.Add(nextProductFamily);
				var image = imageDictionary[nextProductFamily.ImageID];

				// Family images go to Images/Family.
				SaveImages("Family", FindName(nextProductFamily.DefaultCaption, nextProductFamily.LanguageDBField), image);
			}

			ProductsDB.Instance.ProductFamilyListUpdate(productFamilies);

			#endregion

			#region Tbl_Product

			EF5DataTable sdfProductTable = ds.Tables["Tbl_Product"];
			List<Product> products = new List<Product>();

			foreach (EF5DataRow sdfRow in sdfProductTable.Rows)
			{
				Product nextProduct = new Product();
				nextProduct.Id = (int)sdfRow["ProductID"];
				nextProduct.LanguageDBField = HandleNull<string>(sdfRow["LanguageDBField"]);
				nextProduct.DefaultCaption = HandleNull<string>(sdfRow["DefaultCaption"]);
				nextProduct.FamilyID = (int)sdfRow["FamilyID"];
				nextProduct.Deleted = HandleNull<bool>(sdfRow["Deleted"]);
				nextProduct.ImageID = (int)sdfRow["ImageID"];
				nextProduct.SortOrder = HandleNull<int>(sdfRow["SortPosition"]);
				// The stored int is cast to the enum without a range check, so a number with no
				// named member is kept as that number.
				nextProduct.ProductType = (ProductTypes)HandleNull<int>(sdfRow["ProductType"]);
				nextProduct.ReplacedBy = HandleNull<int>(sdfRow["ReplacedBy"]);
				nextProduct.ProductSKU = HandleNull<string>(sdfRow["ProductSKU"]);
				nextProduct.ProductNRR = HandleNull<float>(sdfRow["ProductNRR"]);

				products.Add(nextProduct);
				var image = imageDictionary[nextProduct.ImageID];

				// Two products whose names reduce to the same FindName result write to the same
				// file path, so the later row's image remains.
				SaveImages("Product", FindName(nextProduct.DefaultCaption, nextProduct.LanguageDBField), image);
			}

			ProductsDB.Instance.ProductListUpdate(products);

			#endregion

			#region Tbl_ProductByPortfolio

			EF5DataTable sdfProductByPortfolioTable = ds.Tables["Tbl_ProductByPortfolio"];
			List<ProductByPortfolio> productByPortfolios = new List<ProductByPortfolio>();

			foreach (EF5DataRow sdfRow in sdfProductByPortfolioTable.Rows)
			{
				ProductByPortfolio nextProductByPortfolio = new ProductByPortfolio();
				nextProductByPortfolio.Id = (int)sdfRow["ID"];
				// Link rows are copied with their IDs as stored. Nothing here checks that the
				// product or portfolio exists.
				nextProductByPortfolio.PortfolioID = (int)sdfRow["PortfolioID"];
				nextProductByPortfolio.ProductID = (int)sdfRow["ProductID"];

				productByPortfolios.Add(nextProductByPortfolio);
			}

			ProductsDB.Instance.ProductByPortfolioListUpdate(productByPortfolios);

			#endregion

			#region Tbl_TestPlugs

			EF5DataTable sdfTestPlugTable = ds.Tables["Tbl_TestPlugs"];
			List<TestPlug> testPlugs = new List<TestPlug>();

			foreach (EF5DataRow sdfRow in sdfTestPlugTable.Rows)
			{
				TestPlug nextTestPlug = new TestPlug();
				nextTestPlug.Id = (int)sdfRow["TestPlugID"];
				nextTestPlug.LanguageDBField = HandleNull<string>(sdfRow["LanguageDBField"]);
				nextTestPlug.DefaultCaption = HandleNull<string>(sdfRow["DefaultCaption"]);
				nextTestPlug.ImageID = (int)sdfRow["ImageID"];

				testPlugs.Add(nextTestPlug);
				var image = imageDictionary[nextTestPlug.ImageID];

				// Test plug images go to Images/TestPlugs.
				SaveImages("TestPlugs", FindName(nextTestPlug.DefaultCaption, nextTestPlug.LanguageDBField), image);
			}

			ProductsDB.Instance.TestPlugListUpdate(testPlugs);

			#endregion

			#region Tbl_ProductFactoryInfo

			EF5DataTable sdfProductFactoryInfoTable = ds.Tables["Tbl_ProductFactoryInfo"];
			List<ProductFactoryInfo> productFactoryInfos = new List<ProductFactoryInfo>();

			foreach (EF5DataRow sdfRow in sdfProductFactoryInfoTable.Rows)
			{
				ProductFactoryInfo nextProductFactoryInfo = new ProductFactoryInfo();
				nextProductFactoryInfo.Id = (int)sdfRow["FactoryProductID"];
				nextProductFactoryInfo.LanguageDBField = HandleNull<string>(sdfRow["LanguageDBField"]);
				nextProductFactoryInfo.TestPlugID = (int)sdfRow["TestPlugID"];
				// Columns that hold a series are stored as text and passed through
				// ConvertStringToVector, while single values go through HandleNull<double>.
				nextProductFactoryInfo.U_Fit = ConvertStringToVector(HandleNull<string>(sdfRow["u_FIT"]));
				nextProductFactoryInfo.WeibullAConstant = HandleNull<double>(sdfRow["WeibullAConstant"]);
				nextProductFactoryInfo.WeibullBConstant = HandleNull<double>(sdfRow["WeibullBConstant"]);
				nextProductFactoryInfo.Compensation = ConvertStringToVector(HandleNull<string>(sdfRow["COMP"]));
				nextProductFactoryInfo.SEAL_LIMIT = HandleNull<double>(sdfRow["SEAL_LIMIT"]);
				nextProductFactoryInfo.BlockedProbePar = HandleNull<double>(sdfRow["b_PAR"]);
				nextProductFactoryInfo.BlockedProbeOBPar = ConvertStringToVector(HandleNull<string>(sdfRow["b_OB_PAR"]));
				nextProductFactoryInfo.MinimumPARThatMakesSense = HandleNull<double>(sdfRow["MinimumPARThatMakesSense"]);
				nextProductFactoryInfo.MaximumPARDifferenceBetweenEars = HandleNull<double>(sdfRow["MaximumPARDifferenceBetweenEars"]);
				nextProductFactoryInfo.U_Measurement = HandleNull<double>(sdfRow["u_measurement"]);
				nextProductFactoryInfo.U_Fit_B = HandleNull<double>(sdfRow["u_fit_b"]);

				productFactoryInfos.Add(nextProductFactoryInfo);
			}

			ProductsDB.Instance.ProductFactoryInfoListUpdate(productFactoryInfos);

			#endregion

			#region Tbl_ProductPARData

			EF5DataTable sdfProductPARDataTable = ds.Tables["Tbl_ProductPARData"];
			List<ProductPARData> productPARDatas = new List<ProductPARData>();
			foreach (EF5DataRow sdfRow in sdfProductPARDataTable.Rows)
			{
				var factoryProductID = (int)sdfRow["FactoryProductID"];
				// For example, a row with FactoryProductID 64 gets Integral, and one with 10 gets
				// NonIntegral.
				var factoryProductFilterType = (ProductsWithIntegralFilters.Contains(factoryProductID))
					? FactoryProductFilterTypes.Integral : FactoryProductFilterTypes.NonIntegral;

				ProductPARData nextProductPARData = new ProductPARData();
				nextProductPARData.Id = (int)sdfRow["ID"];
				nextProductPARData.FactoryProductID = factoryProductID;
				nextProductPARData.FilterID = (int)sdfRow["FilterID"];
				nextProductPARData.U_F_OB_PAR = ConvertStringToVector(HandleNull<string>(sdfRow["u_F_OB_PAR"]));
				nextProductPARData.ATT_DAMPER = ConvertStringToVector(HandleNull<string>(sdfRow["ATT_DAMPER"]));
				nextProductPARData.FactoryProductFilterType = factoryProductFilterType;

				productPARDatas.Add(nextProductPARData);
			}

			ProductsDB.Instance.ProductPARDataListUpdate(productPARDatas);
			#endregion

			#region Tbl_Size

			EF5DataTable sdfSizeTable = ds.Tables["Tbl_Size"];
			List<Size> sizes = new List<Size>();

			foreach (EF5DataRow sdfRow in sdfSizeTable.Rows)
			{
				Size nextSize = new Size();
				nextSize.Id = (int)sdfRow["SizeID"];
				nextSize.LanguageDBField = HandleNull<string>(sdfRow["LanguageDBField"]);
				nextSize.DefaultCaption = HandleNull<string>(sdfRow["DefaultCaption"]);

				sizes.Add(nextSize);
			}

			ProductsDB.Instance.SizeListUpdate(sizes);

			#endregion

			#region Tbl_ProductSize

			EF5DataTable sdfProductSizeTable = ds.Tables["Tbl_ProductSize"];
			List<ProductSize> productSizes = new List<ProductSize>();

			foreach (EF5DataRow sdfRow in sdfProductSizeTable.Rows)
			{
				ProductSize nextProductSize = new ProductSize();
				nextProductSize.Id = (int)sdfRow["ID"];
				nextProductSize.ProductID = (int)sdfRow["ProductID"];
				nextProductSize.SizeID = (int)sdfRow["SizeID"];
				// Each product-size row ties a product and size to a factory product ID from
				// Tbl_ProductFactoryInfo.
				nextProductSize.FactoryProductID = (int)sdfRow["FactoryProductID"];

				productSizes.Add(nextProductSize);
			}

			ProductsDB.Instance.ProductSizeListUpdate(productSizes);

			#endregion

			#region Tbl_SetupAttenuation

			EF5DataTable sdfSetupAttenuationTable = ds.Tables["Tbl_SetupAttenuation"];
			List<SetupAttenuation> setupAttenuations = new List<SetupAttenuation>();

			foreach (EF5DataRow sdfRow in sdfSetupAttenuationTable.Rows)
			{
				SetupAttenuation nextSetupAttenuation = new SetupAttenuation();
				nextSetupAttenuation.Id = (int)sdfRow["ID"];
				nextSetupAttenuation.Frequency = HandleNull<int>(sdfRow["Frequency"]);
				nextSetupAttenuation.Value = HandleNull<float>(sdfRow["Value"]);

				setupAttenuations.Add(nextSetupAttenuation);
			}

			ProductsDB.Instance.SetupAttenuationListUpdate(setupAttenuations);

			#endregion

			#region Tbl_SimulationData

			EF5DataTable sdfSimulationDataTable = ds.Tables["Tbl_SimulationData"];
			List<SimulationData> simulationDatas = new List<SimulationData>();

			foreach (EF5DataRow sdfRow in sdfSimulationDataTable.Rows)
			{
				SimulationData nextSimulationData = new SimulationData();
				nextSimulationData.Id = (int)sdfRow["ID"];
				nextSimulationData.L_Reference = HandleNull<float>(sdfRow["L_Reference"]);
				nextSimulationData.L_Measurement = HandleNull<float>(sdfRow["L_Measurement"]);
				nextSimulationData.L_PH3 = HandleNull<float>(sdfRow["L_PH3"]);
				nextSimulationData.L_BaselineH3 = HandleNull<float>(sdfRow["L_BaselineH3"]);
				nextSimulationData.R_Reference = HandleNull<float>(sdfRow["R_Reference"]);
				nextSimulationData.R_Measurement = HandleNull<float>(sdfRow["R_Measurement"]);
				nextSimulationData.R_PH3 = HandleNull<float>(sdfRow["R_PH3"]);
				nextSimulationData.R_BaselineH3 = HandleNull<float>(sdfRow["R_BaselineH3"]);

				simulationDatas.Add(nextSimulationData);
			}

			ProductsDB.Instance.SimulationDataListUpdate(simulationDatas);

			#endregion

			#region Tbl_TestParameters

			EF5DataTable sdfTestParametersTable = ds.Tables["Tbl_TestParameters"];
			List<TestParameters> testParameters = new List<TestParameters>();

			foreach (EF5DataRow sdfRow in sdfTestParametersTable.Rows)
			{
				TestParameters nextTestParameters = new TestParameters();
				nextTestParameters.Id = (int)sdfRow["ID"];
				nextTestParameters.IsVerification = HandleNull<bool>(sdfRow["IsVerification"]);
				// VolumeSpeaker and RetryVolumeSpeaker are read as byte, so the source values must
				// fit 0 to 255.
				nextTestParameters.VolumeSpeaker = HandleNull<byte>(sdfRow["VolumeSpeaker"]);
				nextTestParameters.NumTimeFrames = HandleNull<int>(sdfRow["NumTimeFrames"]);
				nextTestParameters.MinSPL = HandleNull<double>(sdfRow["MinSPL"]);
				nextTestParameters.RetryVolumeSpeaker = HandleNull<byte>(sdfRow["RetryVolumeSpeaker"]);
				nextTestParameters.MinimumSPLToForceError = HandleNull<double>(sdfRow["MinimumSPLToForceError"]);
				nextTestParameters.MinimumSPLToForceRetryFitTest = HandleNull<double>(sdfRow["MinimumSPLToForceRetryFitTest"]);
				// PerformCOHTesting is kept as an int, not a bool.
				nextTestParameters.PerformCOHTesting = HandleNull<int>(sdfRow["PerformCOHTesting"]);
				nextTestParameters.COHThreshold = HandleNull<double>(sdfRow["COH_Threshold"]);
				nextTestParameters.VerificationTimeoutMinutes = HandleNull<int>(sdfRow["VerificationTimeoutMinutes"]);
				nextTestParameters.VerificationMaxFitTests = HandleNull<int>(sdfRow["VerificationMaxFitTests"]);

				testParameters.Add(nextTestParameters);
			}

			ProductsDB.Instance.TestParametersListUpdate(testParameters);

			#endregion
		}

		/// <summary>
		/// Picks the caption, or the language field when the caption is null or empty, and turns it
		/// into a file name. If both are null, StartsWith throws NullReferenceException. For
		/// example, "Ultra Fit™ 3/4" becomes "Ultra_Fit_3_4", and an empty caption with "_FoamPlug"
		/// gives "FoamPlug".
		/// </summary>
		private string FindName(string defaultCaption, string languageDBField)
		{
			string name = defaultCaption;

			if (string.IsNullOrEmpty(name))
			{
				name = languageDBField;
			}

			// Only one leading underscore is removed; "__X" becomes "_X".
			if (name.StartsWith("_"))
			{
				name = name.Substring(1);
			}

			name = name.Replace(@"™", @"");
			name = name.Replace(@" ", @"_");
			name = name.Replace(@"/", @"_");
			name = name.Replace(@"\", @"_");
			// Replace makes a single pass. "A / B" first becomes "A___B", and this step leaves
			// "A__B".
			name = name.Replace(@"__", @"_");
			return name;
		}

		/// <summary>
		/// Builds Images/&lt;directory&gt;/LargeImages and Images/&lt;directory&gt;/SmallImages
		/// under BaseDatabaseDirectory, checking and creating each folder level before going
		/// deeper. A failed check only traces a message, so conversion goes on without that image.
		/// The large and small images are handled separately, and a null byte array skips only its
		/// own file.
		/// </summary>
		private void SaveImages(string directory, string name, ProductImage image)
		{
			var imagesPath = BaseDB.BaseDatabaseDirectory;
			// The base directory is sanitized before "Images" is added. The full path is then
			// checked again by IsPathValid.
			imagesPath = EF5FileSecurity.SanitizePath(imagesPath, '_');
			imagesPath = EF5FileSecurity.CombinePath(imagesPath, "Images");

			if (!EF5FileSecurity.IsPathValid(imagesPath))
			{
				ExTrace.WriteLineIf(true, "Invalid Images directory path: restricted characters or invalid path structure.");
				// Returns without writing, so none of this image's files are created. The table
				// rows are still saved by the caller.
				return;
			}

			BaseDB.CreateDirectory(imagesPath);

			// The caller's section name, such as "Filters" or "Family", becomes the second folder
			// level.
			imagesPath = EF5FileSecurity.CombinePath(imagesPath, directory);
			if (!EF5FileSecurity.IsPathValid(imagesPath))
			{
				ExTrace.WriteLineIf(true, "Invalid " + directory + " directory path: restricted characters or invalid path structure.");
				return;
			}

			BaseDB.CreateDirectory(imagesPath);

			// Both variables are reused for the large and the small file.
			var fileName = string.Empty;
			var imagePath = string.Empty;

			if (image.ImageLarge != null)
			{
				imagePath = EF5FileSecurity.CombinePath(imagesPath, "LargeImages");
				if (EF5FileSecurity.IsPathValid(imagePath))
				{
					BaseDB.CreateDirectory(imagePath);
					// The extension is added to the whole name, so "Model_1.5" is written as
					// "Model_1.5.jpg". WriteAllBytes overwrites any existing file.
					fileName = EF5FileSecurity.CombinePath(imagePath, name + ".jpg");
					File.WriteAllBytes(fileName, image.ImageLarge);
				}
				else
				{
					ExTrace.WriteLineIf(true, "Invalid LargeImages directory path: restricted characters or invalid path structure.");
				}
			}

			if (image.ImageSmall != null)
			{
				// The small image uses the same file name as the large one, in a sibling folder.
				imagePath = EF5FileSecurity.CombinePath(imagesPath, "SmallImages");
				if (EF5FileSecurity.IsPathValid(imagePath))
				{
					BaseDB.CreateDirectory(imagePath);
					fileName = EF5FileSecurity.CombinePath(imagePath, name + ".jpg");
					File.WriteAllBytes(fileName, image.ImageSmall);
				}
				else
				{
					ExTrace.WriteLineIf(true, "Invalid SmallImages directory path: restricted characters or invalid path structure.");
				}
			}
		}

		/// <summary>
		/// Builds an empty VersionProducts and lets the base helper GetVersion_TblVersion fill it
		/// from Tbl_VersionProducts.
		/// </summary>
		private VersionProducts GetProductsVersion_TblVersion()
		{
			VersionProducts version = new VersionProducts();
			GetVersion_TblVersion<long>(version, "Tbl_VersionProducts");
			return version;
		}
	}
}
