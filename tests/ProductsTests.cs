/*
 * Tests the product-database conversion end to end, and also several private helpers on their own.
 * The end-to-end tests write a compact SQL file into the test folder and run the program with a
 * folder and a flag. They then read back the store collections, image files, backup folders and
 * exit codes to check the result. Private helpers of ProductsDB_Converter and BaseDB_Converter are
 * reached by reflection, and Call unwraps TargetInvocationException so that Assert.Throws sees the
 * helper's own exception. Further tests cover path checks and file modes, store updates that
 * assign ids, and case-insensitive table and column lookup on a loaded data set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using EARfit5.ConvertSDFToNoSQL;
using EARfit5.Database;
using EARfit5.DatabaseConversionUtils;
using EARfit5.Models;
using EF5.DataTables;
using EF5.FileSecurity;
using Xunit;

namespace ConvertSDFToNoSQL.Tests
{
    public class ProductsTests : Fixture
    {
        /// <summary>
        /// Finds a non-public instance method by name alone, so the name must be unique on
        /// ProductsDB_Converter. An overloaded name makes GetMethod throw AmbiguousMatchException,
        /// and a missing one leaves info null.
        /// </summary>
        private static object Call(object target, string method, params object[] arguments)
        {
            MethodInfo info = typeof(ProductsDB_Converter).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                return info.Invoke(target, arguments);
            }
            catch (TargetInvocationException e)
            {
                // The reflection wrapper is dropped so that Assert.Throws can match the helper's
                // real exception type, such as FormatException or NullReferenceException.
                throw e.InnerException;
            }
        }

        [Fact]
        public void ConvertsProductsWithoutWindowAndAddsToTheEarlierStore()
        {
            WriteSdf("Products.sdf", "Products.sql");

            string output;
            // The flag "true" is the boolean that keeps the conversion off the window.
            // StartArguments shows that a non-boolean such as "yes" takes the window path instead.
            Assert.Equal(0, Run(out output, Folder, "true"));
            Assert.Contains("Loading current EARfit database", output);

            List<Product> products = Stored<Product>("Products");
            // Ids are sorted before comparing, so the order the store returns them in does not
            // matter.
            Assert.Equal(new long[] { 1, 2 }, products.Select(p => p.Id).OrderBy(id => id));
            Product first = products.Single(p => p.Id == 1);
            Assert.Equal("Ultra Fit 1/20", first.DefaultCaption);
            Assert.Equal(25f, first.ProductNRR);
            ProductFactoryInfo info = Stored<ProductFactoryInfo>("Products").Single(p => p.Id == 1);
            Assert.Equal(new[] { 1.5, 2, 3 }, info.U_Fit);
            // Product 1 has a three-element vector, while product 2 stores null rather than an
            // empty array.
            Assert.Null(Stored<ProductFactoryInfo>("Products").Single(p => p.Id == 2).U_Fit);
            Assert.Equal(new[] { FactoryProductFilterTypes.Integral, FactoryProductFilterTypes.NonIntegral },
                Stored<ProductPARData>("Products").OrderBy(p => p.Id).Select(p => p.FactoryProductFilterType).ToArray());
            Assert.Equal(new byte[] { 10, 3, 4, 5 }, Stored<ProductImage>("Products").Single(i => i.Id == 1).ImageLarge);
            // Images land under Images/<category>/<Large|Small>Images. The product image is named
            // from its caption with the space and the slash turned into underscores, as
            // FindNameMakesTheImageFileName shows.
            Assert.All(new[] { "Filters/LargeImages/Filter_1.jpg", "Family/SmallImages/Family_2.jpg",
                "Product/LargeImages/Ultra_Fit_1_20.jpg", "TestPlugs/SmallImages/Plug_2.jpg" },
                image => Assert.True(File.Exists(PathOf("Images", image)), image));
            // The bytes written to the image file must match the source data exactly, not merely
            // exist.
            Assert.Equal(new byte[] { 11, 1, 2 }, File.ReadAllBytes(PathOf("Images", "Family", "SmallImages", "Family_2.jpg")));
            // After a successful run the source file is moved into backupSDF and the temp folder
            // is gone, so the next run starts with no Products.sdf.
            Assert.True(File.Exists(PathOf("backupSDF", "Products.sdf")));
            Assert.False(File.Exists(PathOf("Products.sdf")));
            Assert.False(Directory.Exists(PathOf("temp")));

            // Second run on the same folder: a new Products.sdf is built from a second data script
            // taken from Products.sql.
            Sql(PathOf("Products.sdf"), DataSql("Products.sql", 3));
            Assert.Equal(0, Run(out output, Folder, "true"));
            Assert.True(File.Exists(PathOf("backupDB", "Products", "Products.db")));
            // The backup keeps the earlier two products while the live store now holds four, so
            // the conversion adds to the existing store instead of replacing it.
            Assert.Equal(2, Stored<Product>("Products", Path.Combine("backupDB", "Products")).Count);
            Assert.Equal(4, Stored<Product>("Products").Count);

            // A backup folder that cannot be cleared fails the run, and the store and the file stay.
            Directory.CreateDirectory(PathOf("backupDB", "Products", "held"));
            Sql(PathOf("Products.sdf"), DataSql("Products.sql", 5));
            // The test expects exit code 254 here. The failed backup stops the run before the
            // store changes.
            Assert.Equal(254, Run(out output, Folder, "true"));
            Assert.Contains("Database file could not be backed up", output);
            Assert.Equal(4, Stored<Product>("Products").Count);
            Assert.True(File.Exists(PathOf("Products.sdf")));
            // SKUs come from the store as it stood before the failed run.
            Assert.Equal("SKU-3", ProductsDB.Instance.ProductGetSKU(3));
            Assert.Equal("SKU-1", ProductsDB.Instance.ProductGetSKU(1));
            // Id 5 was never added, so the lookup throws instead of returning a value.
            Assert.Throws<KeyNotFoundException>(() => ProductsDB.Instance.ProductGetSKU(5));
        }

        [Fact]
        public void FolderWithoutProductsFileIsLeftEmpty()
        {
            string output;
            Assert.Equal(0, Run(out output, Folder, "true"));
            Assert.Contains("Database file does not exist", output);
            // A run with nothing to convert creates nothing at all: no store, no backup folder and
            // no temp folder.
            Assert.Empty(Directory.GetFileSystemEntries(Folder));
        }

        [Fact]
        public void StartArguments()
        {
            string output;
            // Calling with no arguments gives exit code 1.
            Assert.Equal(1, Run(out output));
            Assert.Contains("Invalid arguments", output);

            // A restricted character falls back to the default folder, which holds no Products.sdf.
            string restricted = PathOf("a|b");
            Directory.CreateDirectory(restricted);
            // The copied executable only gives the restricted folder a file called Products.sdf.
            // The run must never read it.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConvertSDFToNoSQL.exe"), Path.Combine(restricted, "Products.sdf"));
            Assert.Equal(0, Run(out output, restricted, "true"));
            Assert.Contains("Database file does not exist", output);
            // An empty folder argument also ends in the default folder.
            Assert.Equal(0, Run(out output, "", "true"));
            Assert.Contains("Database file does not exist", output);
            // The restricted folder is the only entry afterwards, so neither run created anything
            // in the test folder.
            Assert.Equal(new[] { restricted }, Directory.GetDirectories(Folder));

            // Not a boolean: the window converts the results, and Products.sdf stays.
            WriteSdf("Products.sdf", "Products.sql");
            Assert.Equal(0, Run(out output, Folder, "yes"));
            Assert.True(File.Exists(PathOf("Products.sdf")));
            // No Products folder means no store was written by the window run.
            Assert.False(Directory.Exists(PathOf("Products")));

            // A folder named relative to the working directory holds the new store.
            string workingDirectory = Environment.CurrentDirectory;
            // The current directory is process-wide, so it is restored in finally; otherwise later
            // tests would resolve relative paths from the wrong place.
            Environment.CurrentDirectory = Path.GetDirectoryName(Folder);
            try
            {
                Assert.Equal(0, Run(out output, Path.GetFileName(Folder), "true"));
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
            }
            // The Products.sdf left by the window run is converted here, giving the two products
            // of the script.
            Assert.Equal(2, Stored<Product>("Products").Count);
        }

        [Fact]
        public void FindNameMakesTheImageFileName()
        {
            ProductsDB_Converter converter = new ProductsDB_Converter();
            // A null or empty first argument falls back to the second. One leading underscore is
            // removed, and a space, slash, backslash or ™ sign becomes an underscore.
            Assert.Equal("Ultra_Fit_20_20", Call(converter, "FindName", "_Ultra Fit™ 20/20", "_Other"));
            Assert.Equal("Caption", Call(converter, "FindName", "Caption", "_Field"));
            Assert.Equal("Field_b", Call(converter, "FindName", "", "_Field\\b"));
            Assert.Equal("Field", Call(converter, "FindName", null, "_Field"));
            // Only one of the two leading underscores is removed: "__x" gives "_x".
            Assert.Equal("_x", Call(converter, "FindName", "__x", null));
            // The ™ sign together with the spaces around it turns into a single underscore.
            Assert.Equal("a_b", Call(converter, "FindName", "a ™ b", null));
            // A run of three underscores shrinks by one, so "a___b" gives "a__b".
            Assert.Equal("a__b", Call(converter, "FindName", "a___b", null));
            Assert.Throws<NullReferenceException>(() => Call(converter, "FindName", null, null));
        }

        [Fact]
        public void ConvertStringToVectorReadsDotsInAnyCulture()
        {
            ProductsDB_Converter converter = new ProductsDB_Converter();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so "1.5" parsing as 1.5 proves the
            // helper ignores the current culture. The culture belongs to the thread and is
            // restored in finally.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(new[] { 1.5, 2, -3.25 }, (double[])Call(converter, "ConvertStringToVector", "1.5,2,-3.25"));
                Assert.Null(Call(converter, "ConvertStringToVector", ""));
                // Wrapping null in an object array passes one null argument; a bare null would be
                // taken as the whole params array.
                Assert.Null(Call(converter, "ConvertStringToVector", new object[] { null }));
                Assert.Throws<FormatException>(() => Call(converter, "ConvertStringToVector", "1,x"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void HandleNullGivesTheDefaultForDbNull()
        {
            ProductsDB_Converter converter = new ProductsDB_Converter();
            // HandleNull is generic, so it has to be closed over a type with MakeGenericMethod
            // before it can be invoked.
            MethodInfo handleNull = typeof(BaseDB_Converter).GetMethod("HandleNull", BindingFlags.Instance | BindingFlags.NonPublic);
            // DBNull gives default(T), which is 0 for int and null for string, while any other
            // value passes through unchanged.
            Assert.Equal(0, handleNull.MakeGenericMethod(typeof(int)).Invoke(converter, new object[] { DBNull.Value }));
            Assert.Null(handleNull.MakeGenericMethod(typeof(string)).Invoke(converter, new object[] { DBNull.Value }));
            Assert.Equal(2.5f, handleNull.MakeGenericMethod(typeof(float)).Invoke(converter, new object[] { 2.5f }));
            Assert.Throws<InvalidCastException>(() =>
            {
                // A boxed long cannot be unboxed as int, so the cast inside HandleNull throws
                // InvalidCastException.
                try { handleNull.MakeGenericMethod(typeof(int)).Invoke(converter, new object[] { 2L }); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            });
        }

        [Fact]
        public void FileSecurityChecksAndCleansPaths()
        {
            Assert.True(EF5FileSecurity.IsPathValid("/tmp/db folder/Products"));
            // An empty path, a null path and a path holding any of the listed characters are all
            // invalid. A space, as in the first path, is allowed.
            foreach (string path in new[] { "", null, "a|b", "a<b", "a>b", "a\"b", "a?b", "a*b", "a\tb", "a\0b" })
            {
                Assert.False(EF5FileSecurity.IsPathValid(path));
            }
            // CleanString replaces <, >, | and ? with the given character but keeps both forward
            // and back slashes.
            Assert.Equal("/a_b_c_d_/e\\f", EF5FileSecurity.CleanString("/a<b>c|d?/e\\f", '_'));
            Assert.Equal("/x_y_z", EF5FileSecurity.SanitizePath("/x*y\"z", '_'));

            string file = PathOf("file");
            File.WriteAllText(file, "");
            EF5FileSecurity.AddFileSecurityAllUsers(file);
            // -rw-rw-rw- means read and write for owner, group and others, with no execute bit.
            Assert.Equal("-rw-rw-rw-", Mode(file));
        }

        private static string Mode(string file)
        {
            // stat -c %A prints the file's mode in symbolic form, such as -rw-rw-rw-.
            using (System.Diagnostics.Process stat = Start("stat", "-c", "%A", file))
            {
                return stat.StandardOutput.ReadToEnd().Trim();
            }
        }

        [Fact]
        public void StoreUpdateReplacesTheSameIdAndGivesDefaultIdsNewOnes()
        {
            // Enough items that LiteDB checkpoints its log while the store is open.
            ProductsDB.Instance.SizeListUpdate(Enumerable.Range(100, 2000).Select(id => new Size { Id = id }).ToList());
            // Id 7 is inserted as Small here and replaced by Medium in the next call, so it counts
            // only once.
            ProductsDB.Instance.SizeListUpdate(new List<Size> { new Size { Id = 7, DefaultCaption = "Small" } });
            // This size keeps the default Id of 0; the store writes the new id back onto the
            // object.
            Size added = new Size { DefaultCaption = "Large" };
            ProductsDB.Instance.SizeListUpdate(new List<Size> { new Size { Id = 7, DefaultCaption = "Medium" }, added });
            Company company = new Company("Acme", "ID", "Section", "Function");
            ResultsDB.Instance.CompanyListUpdate(new List<Company> { company });
            // Both stores are closed before their files are read back through Stored.
            ProductsDB.Instance.Close();
            ResultsDB.Instance.Close();

            Assert.NotEqual(0, added.Id);
            Assert.NotEqual(7, added.Id);
            Assert.NotEqual(Guid.Empty, company.Id);
            List<Size> sizes = Stored<Size>("Products");
            // The 2000 bulk sizes, plus id 7 and the added size, make 2002 in all.
            Assert.Equal(2002, sizes.Count);
            Assert.Equal("Medium", sizes.Single(s => s.Id == 7).DefaultCaption);
            Assert.Equal("Large", sizes.Single(s => s.Id == added.Id).DefaultCaption);
            Assert.Equal(company.Id, Stored<Company>("Results").Single().Id);
        }

        [Fact]
        public void TableAndColumnNamesAreFoundWithoutRegardToCase()
        {
            WriteSdf("Results.sdf", "Results16.sql");
            EF5DataSet dataSet = ManageCompactSQLDatabase.LoadDataset(PathOf("Results.sdf"), "");
            Assert.Equal(11, dataSet.Tables.Count);
            // The table is found by its lower-case name, and its columns by upper- and lower-case
            // names.
            EF5DataRow fitTest = dataSet.Tables["tbl_fittest"].Rows.First();
            Assert.Equal(1, fitTest["FITTESTID"]);
            Assert.Equal(92.5, fitTest["exposure"]);
            // A missing table gives null, but a missing column throws ArgumentException.
            Assert.Null(dataSet.Tables["Tbl_Missing"]);
            Assert.Throws<ArgumentException>(() => fitTest["Missing"]);
        }
    }
}
