/*
 * Checks Calculation's pricing against four small in-memory tables: service codes priced from a
 * customer list with defaults behind it, custom services, the IG amount chosen by weight step,
 * zone and intermediary price, the VAT rate taken from a UID, and a percentage adjustment. Every
 * expected value below traces back to the tables at the top of the class, so changing one table
 * entry can change several assertions.
 */
using System.Collections.Generic;
using BelteTia.Model;
using BelteTia.Utilities;
using Xunit;

namespace BelteTia.Tests
{
    public class CalculationTests
    {
        /// <summary>
        /// The customer prices "8" at 3 and the defaults at 9, which lets the first test tell which
        /// list was used for a code found in both.
        /// </summary>
        private static readonly List<ServicePrice> CustomerServices = new()
        {
            new ServicePrice { Code = "8", Price = 3m },
            new ServicePrice { Code = "cA", Price = 5m },
            new ServicePrice { Code = "cD", Price = 16.5m },
            new ServicePrice { Code = "A", Price = 1m },
        };

        private static readonly List<ServicePrice> DefaultServices = new()
        {
            new ServicePrice { Code = "8", Price = 9m },
            new ServicePrice { Code = "2", Price = 2.5m },
            new ServicePrice { Code = "D", Price = 1.5m },
        };

        /// <summary>
        /// US has an empty old code and zone 99; the IG tests use it beside the unlisted code "XX"
        /// and expect the same amount for both.
        /// </summary>
        private static readonly List<Country> Countries = new()
        {
            new Country { Code = "AT", OldCode = "A", Zone = 0 },
            new Country { Code = "DE", OldCode = "D", Zone = 1 },
            new Country { Code = "FR", OldCode = "F", Zone = 4 },
            new Country { Code = "US", OldCode = "", Zone = 99 },
        };

        /// <summary>
        /// The weight steps are 1, 3 and 5 kg; Price_A serves zone 0, Price_D zone 1, Price_4 zone
        /// 4, and Price_T service T.
        /// </summary>
        private static readonly List<Price> Prices = new()
        {
            new Price { Weight = 1, Price_A = 3m, Price_D = 6m, Price_4 = 12m, Price_T = 7m },
            new Price { Weight = 3, Price_A = 4m, Price_D = 6.5m, Price_4 = 12.4m, Price_T = 7.5m },
            new Price { Weight = 5, Price_A = 5m, Price_D = 7m, Price_4 = 13m, Price_T = 8m },
        };

        [Fact]
        public void ServicesAmount_InsuranceAloneCountsAndCustomerPriceWins()
        {
            // The expected 3 is the customer's price for "8" alone: the default 2.5 for "2" and
            // 1.5 for "D" are not added, and the default 9 for "8" is not used.
            var amount = Calculation.CalculateServicesAmount("2D8", "AT", CustomerServices, DefaultServices, out var missing);

            Assert.Equal(3m, amount);
            Assert.Empty(missing);
        }

        [Fact]
        public void ServicesAmount_CashOnDeliveryIsPricedPerCountryAndSkipsTheFollowingLetter()
        {
            // In Austria "cA" is priced as one code from the customer list, 5.
            Assert.Equal(5m, Calculation.CalculateServicesAmount("cA", "AT", CustomerServices, DefaultServices, out var missingAt));
            Assert.Empty(missingAt);
            // "D" right after "c" is skipped, a "D" after another code is priced from the defaults.
            Assert.Equal(16.5m + 2.5m + 1.5m, Calculation.CalculateServicesAmount("cD2D", "DE", CustomerServices, DefaultServices, out _));
        }

        [Fact]
        public void ServicesAmount_ReportsMissingCodesAndSkipsSeparators()
        {
            // "#" and the space are skipped without being reported, while each unknown "Z" is
            // reported again, so missing keeps duplicates in the order they occur.
            var amount = Calculation.CalculateServicesAmount("c#2 AZZ", "FR", CustomerServices, DefaultServices, out var missing);

            // "c" has no plain price outside Austria and Germany, so the "A" after it is priced.
            Assert.Equal(2.5m + 1m, amount);
            Assert.Equal(new[] { "c", "Z", "Z" }, missing);
        }

        [Fact]
        public void CustomServicesAmount_FallsBackToDefaultsAndReportsMissing()
        {
            var customer = new List<CustomServicePrice> { new() { Code = "X", Price = 1m } };
            var defaults = new List<CustomServicePrice> { new() { Code = "X", Price = 4m }, new() { Code = "Y", Price = 2m } };

            // "X" takes the customer's 1 over the default 4 and "Y" falls back to the default 2,
            // giving 3; "Z", in neither list, is only reported.
            var amount = Calculation.CalculateCustomServicesAmount("XYZ", customer, defaults, out var missing);

            Assert.Equal(3m, amount);
            Assert.Equal(new[] { "Z" }, missing);
        }

        /// <summary>
        /// The second argument is added to the table price: in the first case 4 from the 3 kg step
        /// plus 0.5 gives 4.5.
        /// </summary>
        [Fact]
        public void IgAmount_ChoosesWeightStepAndZone()
        {
            // 2.4 kg takes the 3 kg step; old parcels match the old country code.
            Assert.Equal(4.5m, Calculation.CalculateIgAmount(0, 0.5m, 2.4, "A", Prices, null, Countries, "", false));
            // Heavier than every step takes the highest one; Germany is zone 1 (column D).
            Assert.Equal(7m, Calculation.CalculateIgAmount(0, 0, 40, "DE", Prices, null, Countries, "", true));
            // France is zone 4, so Price_4 of the 1 kg step, 12, applies; service "2" adds nothing
            // to the IG amount.
            Assert.Equal(12m, Calculation.CalculateIgAmount(0, 0, 1, "FR", Prices, null, Countries, "2", true));
        }

        [Fact]
        public void IgAmount_ServiceTForcesZone9AndService8KeepsOnlyModifications()
        {
            // Service T takes the T column whatever the country: 2 kg falls in the 3 kg step,
            // whose Price_T is 7.5, not France's 12.4.
            Assert.Equal(7.5m, Calculation.CalculateIgAmount(0, 0, 2, "FR", Prices, null, Countries, "T", true));
            // With "8" among the services only the second argument, 0.7, remains; the table price
            // and the first argument, 10, are both dropped.
            Assert.Equal(0.7m, Calculation.CalculateIgAmount(10m, 0.7m, 2, "FR", Prices, null, Countries, "28", true));
        }

        [Fact]
        public void IgAmount_UnknownCountryWithoutIntermediaryPricesFallsBack()
        {
            // With no intermediary prices passed, an unlisted code and US both give 31.5.
            Assert.Equal(31.5m, Calculation.CalculateIgAmount(11m, 0.5m, 2, "XX", Prices, null, Countries, "", true));
            Assert.Equal(31.5m, Calculation.CalculateIgAmount(11m, 0.5m, 2, "US", Prices, null, Countries, "", true));
        }

        [Fact]
        public void IgAmount_SubtractsIntermediaryPriceAndZone99IsFlat()
        {
            var intermediaryPrices = new List<IntermediaryPrice>
            {
                new() { Weight = 2, Price_4 = 9.1m },
                new() { Weight = 10, Price_4 = 10m },
            };

            // France at 2 kg: 12.4 from the customer's 3 kg step minus 9.1 from the intermediary's
            // exact 2 kg step is 3.3, plus 0.5 gives 3.8.
            Assert.Equal(3.8m, Calculation.CalculateIgAmount(0, 0.5m, 2, "FR", Prices, intermediaryPrices, Countries, "", true));
            // With the same arguments, zone 99 gives 0.15, a value found in neither table.
            Assert.Equal(0.15m, Calculation.CalculateIgAmount(0, 0.5m, 2, "US", Prices, intermediaryPrices, Countries, "", true));
            // An unknown country counts as zone 99 too.
            Assert.Equal(0.15m, Calculation.CalculateIgAmount(0, 0.5m, 2, "XX", Prices, intermediaryPrices, Countries, "", true));
        }

        [Fact]
        public void Vat_ComesFromTheUid()
        {
            // A missing UID and a lower-case Austrian one both give 20 %, and a German UID gives
            // 0.
            Assert.Equal(0.2m, Calculation.GetVat(null));
            Assert.Equal(0.2m, Calculation.GetVat("atu12345678"));
            Assert.Equal(0m, Calculation.GetVat("DE123456789"));
        }

        [Fact]
        public void AdjustAmount_AddsThePercentageRoundedToCents()
        {
            // 4.20 raised by 2.5 % is 4.305; the expected 4.31 shows the midpoint rounded away
            // from zero, where round-half-to-even would give 4.30.
            Assert.Equal(4.31m, 4.20m.AdjustAmount(2.5m));
        }
    }
}
