/*
 * Reads the sample CSV files in the Data folder with FileHelpers engines and checks the records
 * they produce. The covered records are parcel rows in the old and new layouts, converted by
 * GlsRowToParcelConverter, along with customer price rows and customer rows; the line counting
 * used on these files is checked too. The parcel tests price the converted services with the
 * default service prices of a freshly created database, passing that list as both the customer and
 * the default prices. The two helpers at the end do all reading, so each test only picks a record
 * type, an encoding and a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;
using BelteTia.Utilities.Converter;
using BelteTia.ViewModels.csv;
using FileHelpers;
using Utilities;
using Utilities.File;
using Xunit;

namespace BelteTia.Tests
{
    /// <summary>
    /// Reads the CSV files of the Import page the way ImportViewModel reads them.
    /// </summary>
    [Collection("Database")]
    public class ImportTests
    {
        /// <summary>
        /// AppContext.BaseDirectory is the test output directory, so the CSV files have to be
        /// copied there.
        /// </summary>
        private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "Data");

        /// <summary>
        /// .NET does not include code page 1252 without this provider, so
        /// Encoding.GetEncoding(1252) in these tests would throw otherwise.
        /// </summary>
        static ImportTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        [Fact]
        public void OldParcelLayout_GivesOneServicePerRowPricedWithTheDefaults()
        {
            TestDatabase.Create();
            // The old layout is read as code page 1252 and the new one as UTF-8.
            var parcels = ReadParcels<GlsData>(new FileHelperAsyncEngine<GlsData>(Encoding.GetEncoding(1252)), "parcels_old.csv", out var servicePrices);

            Assert.Equal(new[] { "AT012345", "AT012345" }, parcels.Select(x => x.CustomerKey));
            var first = parcels[0];
            // Two street fields are joined with "; " into Street.
            Assert.Equal(("40000000001", "Müller GmbH", "Ring 1; Stiege 2", 2.5), (first.ParcelNumber, first.Name, first.Street, first.ParcelWeight));
            Assert.Equal(new DateTime(2024, 1, 15), first.ParcelDate);
            Assert.False(first.IsNewParcel);
            // The row's own GLS price of 3.1 stays on its single service, while the amount charged
            // below, 2.5, comes from the default price list.
            Assert.Equal(3.1m, Assert.Single(first.ParcelServices).GlsPrice);

            Assert.Equal(2.5m, Calculation.CalculateServicesAmount(first.Services, first.CountryCode, servicePrices, servicePrices, out var none));
            Assert.Empty(none);
            // The second parcel's service "Q" has no price, so it adds 0 and is reported as
            // missing.
            Assert.Equal(0m, Calculation.CalculateServicesAmount(parcels[1].Services, parcels[1].CountryCode, servicePrices, servicePrices, out var missing));
            Assert.Equal(new[] { "Q" }, missing);
        }

        [Fact]
        public void NewParcelLayout_FindsTheServiceByArticleNumber()
        {
            TestDatabase.Create();
            var parcels = ReadParcels<GlsDataV2>(new FileHelperAsyncEngine<GlsDataV2>(Encoding.UTF8), "parcels_new.csv", out var servicePrices);

            // The second parcel, whose number ends in R, is a return parcel with Services "R".
            Assert.Equal(new[] { "50000000001", "50000000002R", "50000000003" }, parcels.Select(x => x.ParcelNumber));
            Assert.All(parcels, x => Assert.True(x.IsNewParcel));
            // The article number is kept as NewCode, while Services holds the matching code "2".
            Assert.Equal(("2", "30209", 3.1m), (parcels[0].Services, parcels[0].ParcelServices.Single().NewCode, parcels[0].GlsAmount));
            Assert.Equal(("Müller GmbH", "AT"), (parcels[0].Name, parcels[0].CountryCode));
            Assert.True(parcels[1].IsReturnParcel);
            Assert.Equal("R", parcels[1].Services);
            Assert.Empty(parcels[2].ParcelServices);
            Assert.Equal("Rue; Cour", parcels[2].Street);

            Assert.Equal(2.5m, Calculation.CalculateServicesAmount(parcels[0].Services, parcels[0].CountryCode, servicePrices, servicePrices, out _));
        }

        [Fact]
        public void LineCount_CountsCrLfAndCrlfEndingsAndALastLineWithoutEnding()
        {
            var reader = new LineCounterReader();
            Assert.Equal(3, reader.ReadLineCount(Path.Combine(Data, "parcels_old.csv")));
            Assert.Equal(4, reader.ReadLineCount(Path.Combine(Data, "parcels_new.csv")));

            // CR alone ends a line and a final line without an ending still counts; a trailing
            // ending adds no empty line, CR LF counts once, and an empty stream gives 0.
            Assert.Equal(3, new MemoryStream(Encoding.UTF8.GetBytes("a\rb\rc")).CountLines());
            Assert.Equal(2, new MemoryStream(Encoding.UTF8.GetBytes("a\nb\n")).CountLines(Encoding.UTF8));
            Assert.Equal(2, new MemoryStream(Encoding.Latin1.GetBytes("ä\r\nö")).CountLines(Encoding.Latin1));
            Assert.Equal(0, new MemoryStream().CountLines());
        }

        [Fact]
        public void CustomerPrices_GivePricesAndIntermediaryPricesWhereTheirColumnsAreFilled()
        {
            var rows = Read(new FileHelperAsyncEngine<CsvPrice>(Encoding.GetEncoding(1252)), "customer_prices.csv");

            var prices = rows.Select(x => x.ToPrice()).ToList();
            // Weights are doubles, so the 31.5 step keeps its fraction.
            Assert.Equal(new[] { 1, 31.5 }, prices.Select(x => x.Weight));
            Assert.Equal(("AT012345", "AT0123", 3.43m, 6.41m, 12.49m, 6.7m), (prices[0].CustomerKey, prices[0].Depot, prices[0].Price_A, prices[0].Price_D, prices[0].Price_4, prices[0].Price_T));

            // The first row's intermediary columns give an IntermediaryPrice with the same key and
            // weight, while the second row gives null.
            var intermediaryPrice = rows[0].ToIntermediaryPrice();
            Assert.Equal(("AT012345", 1, 3m, 6m, 12m, 6m), (intermediaryPrice.CustomerKey, intermediaryPrice.Weight, intermediaryPrice.Price_A, intermediaryPrice.Price_D, intermediaryPrice.Price_4, intermediaryPrice.Price_T));
            Assert.Null(rows[1].ToIntermediaryPrice());
        }

        [Fact]
        public void Customers_TakeTheirDepotFromTheKey()
        {
            var customers = Read(new FileHelperAsyncEngine<GlsCustomer>(Encoding.GetEncoding(1252)), "customers.csv").Select(x => x.ToCustomer()).ToList();

            // In both forms of key the Depot is a prefix of the Id, and the lower-case key keeps
            // its case.
            Assert.Equal(new[] { "AT012345", "atdpt1234567" }, customers.Select(x => x.Id));
            Assert.Equal(new[] { "AT0123", "atdpt1234" }, customers.Select(x => x.Depot));
            Assert.Equal(("Müller GmbH", 45, "ATU12345678", "Huber"), (customers[0].Name, customers[0].CustomerNumber, customers[0].Uid, customers[0].Clerk));
            // The second customer's number comes out as 0.
            Assert.Equal(0, customers[1].CustomerNumber);
        }

        /// <summary>
        /// Default service prices are read from the test database first; the out list is copied to
        /// a local because a lambda cannot capture an out parameter.
        /// </summary>
        private static List<Parcel> ReadParcels<T>(FileHelperAsyncEngine<T> engine, string file, out List<ServicePrice> servicePrices) where T : class
        {
            using var db = new ApplicationDbContext();
            servicePrices = db.GetDefaultServicePrices().ToList();
            var converter = new GlsRowToParcelConverter();
            var defaults = servicePrices;
            // The dynamic cast lets the row's runtime type, GlsData or GlsDataV2, choose the
            // ConvertToParcel overload.
            return Read(engine, file).Select(row => (Parcel)converter.ConvertToParcel((dynamic)row, defaults)).ToList();
        }

        /// <summary>
        /// The using disposes the engine and closes the file, so ToList must read every record
        /// before that happens.
        /// </summary>
        private static List<T> Read<T>(FileHelperAsyncEngine<T> engine, string file) where T : class
        {
            using (engine)
            {
                engine.BeginReadFile(Path.Combine(Data, file));
                return engine.ToList();
            }
        }
    }
}
