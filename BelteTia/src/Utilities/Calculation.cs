/*
 * Prices parcels and invoices. Service strings are read one character at a time, and each
 * character is priced from a customer list that falls back to a default list. A weight tier and a
 * zone column pick a customer price, which is then offset by an intermediary price. The invoice
 * helpers add surcharges, climate, VAT and index adjustments to a net sum. Each step rounds to two
 * places, away from zero.
 */
using BelteTia.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteTia.Utilities
{
    public static class Calculation
    {
        /// <summary>
        /// Sums the price of each service character. Characters with no price go into
        /// missingServices instead of throwing. A "8" anywhere in the string returns only the "8"
        /// price and ignores every other character.
        /// </summary>
        public static decimal CalculateServicesAmount(string parcelServiceString, string countryCode, IEnumerable<ServicePrice> services, IEnumerable<ServicePrice> defaultServices, out List<string> missingServices)
        {
            missingServices = new List<string>();
            // Null, empty or blank strings yield 0 with an empty missing list.
            if (string.IsNullOrWhiteSpace(parcelServiceString)) return 0;

            // For example, "A8c" returns just the "8" price, or 0 when neither list has code "8".
            if (parcelServiceString.Contains("8"))
            {
                var insurance = services.FirstOrDefault(x => x.Code == "8") ?? defaultServices.FirstOrDefault(x => x.Code == "8");
                return insurance?.Price ?? 0;
            }

            var parcelServices = parcelServiceString.ToCharArray();
            decimal servicesAmount = 0;

            ServicePrice servicePrice = null;
            string previousServiceCode = "";

            foreach (var serviceCode in parcelServices)
            {

                // Blanks and "#" are separators, so they are neither priced nor reported missing.
                if (string.IsNullOrWhiteSpace(serviceCode.ToString()) ||
                    serviceCode.ToString().Equals("#"))
                {
                    continue;
                }

                //skip repeated homedelivery and proof of delivery
                //because they are not correctly calculated by ig
                if ((serviceCode.ToString().Equals("A") || serviceCode.ToString().Equals("D")) && previousServiceCode.Equals("c")) continue;

                // The customer list wins over the defaults, and the first entry with a matching
                // code wins among duplicates.
                servicePrice = services.FirstOrDefault(x => x.Code == serviceCode.ToString())
                                    ?? defaultServices.FirstOrDefault(x => x.Code == serviceCode.ToString());

                // For "c" or "C" with an Austrian or German country code, the price is replaced by
                // the country entry from the customer list only, even if a plain "c" price was
                // found. If that entry is absent the character counts as missing.
                if (serviceCode.ToString().Equals("c", StringComparison.OrdinalIgnoreCase)
                    && countryCode is "A" or "AT")
                    servicePrice = services.FirstOrDefault(x => x.Code == "cA");
                if (serviceCode.ToString().Equals("c", StringComparison.OrdinalIgnoreCase)
                    && countryCode is "D" or "DE")
                    servicePrice = services.FirstOrDefault(x => x.Code == "cD");


                // Missing characters are skipped without changing previousServiceCode, so "cxA"
                // still skips A when "x" has no price.
                if (servicePrice == null)
                {
                    missingServices.Add(serviceCode.ToString());
                    continue;
                }

                // The check against previousServiceCode is case-sensitive, so only a priced
                // lowercase "c" suppresses a directly following A or D.
                previousServiceCode = serviceCode.ToString();

                servicesAmount += servicePrice.Price;
            }

            return servicesAmount;
        }

        /// <summary>
        /// Works the same as CalculateServicesAmount, but with no "8", "#", skip or country rules.
        /// Each non-blank character is priced or reported missing.
        /// </summary>
        public static decimal CalculateCustomServicesAmount(string parcelServiceString, IEnumerable<CustomServicePrice> services, IEnumerable<CustomServicePrice> defaultServices, out List<string> missingServices)
        {
            missingServices = new List<string>();
            if (string.IsNullOrWhiteSpace(parcelServiceString)) return 0;

            var parcelServices = parcelServiceString.ToCharArray();
            decimal servicesAmount = 0;

            foreach (var serviceCode in parcelServices)
            {
                if (string.IsNullOrWhiteSpace(serviceCode.ToString()))
                {
                    continue;
                }
                var price = services.FirstOrDefault(x => x.Code == serviceCode.ToString())
                                    ?? defaultServices.FirstOrDefault(x => x.Code == serviceCode.ToString());

                if (price == null)
                {
                    missingServices.Add(serviceCode.ToString());
                    continue;
                }
                servicesAmount += price.Price;
            }

            return servicesAmount;
        }

        /// <summary>
        /// Returns the customer zone price minus the intermediary zone price plus modifications.
        /// glsAmount only matters in the fallback branch.
        /// </summary>
        public static decimal CalculateIgAmount(decimal glsAmount, decimal modifications,
            double parcelWeight, string parcelCountryCode, IEnumerable<Price> customerPrices, IEnumerable<IntermediaryPrice> intermediaryPrices, IEnumerable<Country> countries, string services, bool isNewParcel)
        {
            //if parcel has service 8 use only the modifications, no price
            if (services?.Contains("8") == true) return modifications;

            // isNewParcel decides whether parcelCountryCode is matched against Code or OldCode.
            var countryPrice = GetCountry(parcelCountryCode, countries, services, isNewParcel);

            // Unknown country or zone 99 without intermediary prices falls back to the given
            // amount plus a flat 20. With intermediary prices present, an unknown country counts
            // as zone 99.
            if ((countryPrice == null || countryPrice.Zone == 99) && intermediaryPrices == null)
            {
                return glsAmount + modifications + 20; 
            }

            // A "T" service forces zone 9, which means the Price_T column. An unknown country
            // becomes zone 99, which falls to Price_A.
            int countryZone = services?.Contains("T", StringComparison.Ordinal) == true ? 9 : countryPrice?.Zone ?? 99;

            // Picks the lightest tier that is at least the parcel weight. With tiers 2, 5 and 10,
            // a 3.2 parcel uses the 5 tier and a 12 parcel falls back to the heaviest, 10.
            // customerPrices must be non-empty, because First throws otherwise.
            var price = customerPrices.OrderBy(x => x.Weight).FirstOrDefault(x => x.Weight - parcelWeight >= 0);

            if (price == null)
            {
                price = customerPrices.OrderByDescending(x => x.Weight).First();
            }

            // Uses the same tier rule. It stays null when intermediaryPrices is null, and the
            // intermediary price then counts as 0.
            var intermediaryPrice = intermediaryPrices?.OrderBy(x => x.Weight).FirstOrDefault(x => x.Weight - parcelWeight >= 0) ?? intermediaryPrices?.OrderByDescending(x => x.Weight).First();
         
            var priceFromZone = GetPriceFromZone(price, countryZone);
            var intermediaryPriceFromZone = GetIntermediaryPriceFromZone(intermediaryPrice, countryZone);
            // With intermediary prices, zone 99 yields a flat 0.15 and ignores modifications.
            // Otherwise, for example, 8.40 - 5.10 + 1.00 = 4.30.
            decimal igAmount = (intermediaryPrices != null && countryZone == 99) ? 0.15m : priceFromZone - intermediaryPriceFromZone + modifications;
            return decimal.Round(igAmount, 2, MidpointRounding.AwayFromZero);
        }

        internal static Country GetCountry(string parcelCountryCode, IEnumerable<Country> countries, string services, bool isNewParcel)
        {
            if (isNewParcel)
                return countries?.FirstOrDefault(x => x.Code == parcelCountryCode);
            return countries?.FirstOrDefault(x => x.OldCode == parcelCountryCode);
        }

        /// <summary>
        /// Adds each parcel's IG, services and custom services amounts. A null sequence yields 0.
        /// </summary>
        public static decimal GetNetSum(IEnumerable<Parcel> parcels)
        {
            if (parcels == null) return 0;
            return parcels.Sum(x => x.IgAmount + x.ServicesAmount + x.CustomServicesAmount);
        }


        /// <summary>
        /// Zone 1 reads Price_D and zone 9 reads Price_T. Any zone outside 1 to 9, including 99,
        /// reads Price_A.
        /// </summary>
        private static decimal GetPriceFromZone(Price price, int countryZone)
        {
            return countryZone switch
            {
                1 => price.Price_D,
                2 => price.Price_2,
                3 => price.Price_3,
                4 => price.Price_4,
                5 => price.Price_5,
                6 => price.Price_6,
                7 => price.Price_7,
                8 => price.Price_8,
                9 => price.Price_T,
                _ => price.Price_A,
            };
        }

        /// <summary>
        /// A null intermediary tier contributes 0, so the customer price stands alone.
        /// </summary>
        private static decimal GetIntermediaryPriceFromZone(IntermediaryPrice price, int countryZone)
        {
            if (price == null) return 0;

            return countryZone switch
            {
                1 => price.Price_D,
                2 => price.Price_2,
                3 => price.Price_3,
                4 => price.Price_4,
                5 => price.Price_5,
                6 => price.Price_6,
                7 => price.Price_7,
                8 => price.Price_8,
                9 => price.Price_T,
                _ => price.Price_A,
            };
        }

        /// <summary>
        /// Sums the net total and the four surcharge parts without rounding. The inputs are
        /// expected to be rounded already.
        /// </summary>
        internal static decimal CalculateNetSumInclSurcharges(decimal invoiceNetSum, decimal ecoSurchargeSum, decimal tollSurchargeSum, decimal serviceSurchargeSum, decimal invoiceServicesSum)
        {
            invoiceNetSum += ecoSurchargeSum;
            invoiceNetSum += tollSurchargeSum;
            invoiceNetSum += serviceSurchargeSum;
            invoiceNetSum += invoiceServicesSum;

            return invoiceNetSum;
        }

        /// <summary>
        /// ecoSurcharge is a fraction, so 250.00 × 0.035 = 8.75.
        /// </summary>
        internal static decimal CalculateEcoSurchargeSum(decimal netSum, decimal ecoSurcharge)
        {
            return decimal.Round(netSum * ecoSurcharge, 2, MidpointRounding.AwayFromZero);
        }

        internal static decimal CalculateClimaProtectAmount(decimal netSumInclSurchargesSum, decimal climaProtectSurcharge)
        {
            return decimal.Round(netSumInclSurchargesSum * climaProtectSurcharge, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The per-parcel toll is multiplied by the count, so 40 × 0.125 = 5.00.
        /// </summary>
        internal static decimal CalculateTollSurchargeSum(int parcelCount, decimal tollSurchargAmount)
        {
            return decimal.Round(parcelCount * tollSurchargAmount, 2, MidpointRounding.AwayFromZero);
        }

        internal static decimal CalculateServiceSurchargeSum(decimal serviceSurcharge)
        {
            return serviceSurcharge;
        }
        /// <summary>
        /// Null entries are skipped, and a null sequence yields 0.
        /// </summary>
        internal static decimal CalculateInvoiceServicesSum(IEnumerable<InvoiceService> invoiceServices)
        {
            if (invoiceServices == null) return 0;

            return invoiceServices.Where(x => x != null).Sum(x => x.Price);
        }

        public static decimal CalculateVatAmount(decimal invoiceNetSumInclSurcharges, decimal vatRate)
        {
            return decimal.Round(invoiceNetSumInclSurcharges * vatRate, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns 0.2 when uid is empty or starts with "ATU" in any case, and 0 for any other uid.
        /// </summary>
        public static decimal GetVat(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return 0.2M;

            return uid.StartsWith("ATU", StringComparison.OrdinalIgnoreCase) ? 0.2M : 0;
        }

        /// <summary>
        /// indexAdjustment is a percentage, so 12.34 adjusted by 2.5 gives 12.34 × 1.025 = 12.6485,
        /// which rounds to 12.65.
        /// </summary>
        public static decimal AdjustAmount(this decimal price, decimal indexAdjustment)
        {
            return decimal.Round(price * (1 + indexAdjustment / 100), 2, MidpointRounding.AwayFromZero);
        }
    }
}
