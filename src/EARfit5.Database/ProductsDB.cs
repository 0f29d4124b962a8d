/*
 * The product catalogue store, a DocumentStore whose file is Products.db in a Products folder
 * under BaseDatabaseDirectory. Reads go through Read, which gives null while that file does not
 * exist, so a lookup never creates it. Each list update writes into the collection named after its
 * model type, through ListUpdate, opening or creating the file on first use. Every model here is
 * keyed by a long.
 */
using System.Collections.Generic;
using EARfit5.Models;
using LiteDB;

namespace EARfit5.Database
{
    /// <summary>
    /// The products store: the product catalogue, its images and its test settings.
    /// </summary>
    public class ProductsDB : DocumentStore
    {
        /// <summary>
        /// Created once with the class, so every caller shares one store and one pair of open file
        /// streams.
        /// </summary>
        public static ProductsDB Instance { get; } = new ProductsDB();

        /// <summary>
        /// The name "Products" has no extension, so the folder is Products and the file
        /// Products.db.
        /// </summary>
        private ProductsDB() : base("Products")
        {
        }

        public VersionProducts GetProductsVersion()
        {
            // The row with the highest Major, then Minor: of rows 1.9 and 2.0, 2.0 wins. Null when
            // the file or the collection is empty.
            return GetVersion<VersionProducts, long>();
        }

        /// <summary>
        /// The stored product's SKU; throws KeyNotFoundException when there is no such product.
        /// </summary>
        public string ProductGetSKU(long productID)
        {
            ILiteCollection<Product> products = Read<Product>();
            Product product = products == null ? null : products.FindById(productID);
            // A missing file and a missing Id both end here with the same exception.
            if (product == null)
            {
                throw new KeyNotFoundException("No product with ID " + productID);
            }
            return product.ProductSKU;
        }

        /// <summary>
        /// An item with Id 0 is inserted under a new Id. Any other Id replaces the stored item with
        /// that Id, or adds it.
        /// </summary>
        public void VersionListUpdate(List<VersionProducts> list) { ListUpdate<VersionProducts, long>(list); }
        public void ProductImageListUpdate(List<ProductImage> list) { ListUpdate<ProductImage, long>(list); }
        public void FilterListUpdate(List<Filter> list) { ListUpdate<Filter, long>(list); }
        public void MicrophoneFactoryLimitsListUpdate(List<MicrophoneFactoryLimits> list) { ListUpdate<MicrophoneFactoryLimits, long>(list); }
        public void MicrophoneVerificationParametersListUpdate(List<MicrophoneVerificationParameters> list) { ListUpdate<MicrophoneVerificationParameters, long>(list); }
        public void ProductFamilyListUpdate(List<ProductFamily> list) { ListUpdate<ProductFamily, long>(list); }
        public void ProductListUpdate(List<Product> list) { ListUpdate<Product, long>(list); }
        public void ProductByPortfolioListUpdate(List<ProductByPortfolio> list) { ListUpdate<ProductByPortfolio, long>(list); }
        public void TestPlugListUpdate(List<TestPlug> list) { ListUpdate<TestPlug, long>(list); }
        public void ProductFactoryInfoListUpdate(List<ProductFactoryInfo> list) { ListUpdate<ProductFactoryInfo, long>(list); }
        public void ProductPARDataListUpdate(List<ProductPARData> list) { ListUpdate<ProductPARData, long>(list); }
        public void SizeListUpdate(List<Size> list) { ListUpdate<Size, long>(list); }
        public void ProductSizeListUpdate(List<ProductSize> list) { ListUpdate<ProductSize, long>(list); }
        public void SetupAttenuationListUpdate(List<SetupAttenuation> list) { ListUpdate<SetupAttenuation, long>(list); }
        public void SimulationDataListUpdate(List<SimulationData> list) { ListUpdate<SimulationData, long>(list); }
        public void TestParametersListUpdate(List<TestParameters> list) { ListUpdate<TestParameters, long>(list); }
    }
}
