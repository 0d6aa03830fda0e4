/*
 * Extension helpers for the billing model: double comparison within a fixed tolerance, conversion
 * of CSV price rows and external customer records into entities, and property-by-property copies
 * of prices, services and surcharges. It also looks up a tenant by name and reads the price,
 * service and surcharge lists stored on the customer with Id "default". The converters and copiers
 * only build new objects and never touch the database. Only the lookup methods query the
 * ApplicationDbContext passed in, and each returns a materialized list or entity.
 */
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.ViewModels.csv;
using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteTia.Utilities
{
    /// <summary>
    /// Every member is a static extension method, and the two tolerance constants are the only
    /// shared state.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Tolerances for comparing double weights, which may not be exactly representable.
        /// </summary>
        private const double Tolerance3Digits = 0.001;
        /// <summary>
        /// Used by Equals4DigitPrecision; e.g. 2.5 and 2.50005 differ by 0.00005 and count as
        /// equal, while 2.5 and 2.5002 do not.
        /// </summary>
        private const double Tolerance4Digits = 0.0001;

        /// <summary>
        /// True when the difference is strictly below 0.001.
        /// </summary>
        public static bool Equals3DigitPrecision(this double left, double right)
        {
            //Precision to 3 digits
            return Math.Abs(left - right) < Tolerance3Digits;
        }

        /// <summary>
        /// The comparison is strict, so a difference of exactly the tolerance is unequal. It is
        /// also not transitive: 0.0 equals 0.00006 and 0.00006 equals 0.00012, but 0.0 does not
        /// equal 0.00012.
        /// </summary>
        public static bool Equals4DigitPrecision(this double left, double right)
        {
            //Precision to 4 digits
            return Math.Abs(left - right) < Tolerance4Digits;
        }

        /// <summary>
        /// Columns map one to one. D, T and A land in Price_D, Price_T and Price_A, which the zone
        /// lookup in Calculation reads for zone 1, zone 9 and every unlisted zone.
        /// </summary>
        public static Price ToPrice(this CsvPrice csvPrice)
        {
            return new Price
            {
                Depot = csvPrice.Depot,
                CustomerKey = csvPrice.Key,
                Weight = csvPrice.Gewicht,
                Price_2 = csvPrice.Zone2,
                Price_3 = csvPrice.Zone3,
                Price_4 = csvPrice.Zone4,
                Price_5 = csvPrice.Zone5,
                Price_6 = csvPrice.Zone6,
                Price_7 = csvPrice.Zone7,
                Price_8 = csvPrice.Zone8,
                Price_T = csvPrice.T,
                Price_A = csvPrice.A,
                Price_D = csvPrice.D
            };
        }

        public static IntermediaryPrice ToIntermediaryPrice(this CsvPrice csvPrice)
        {
            // An intermediary price is created only when all ten intermediary columns are filled;
            // one empty column drops the whole row.
            if (!(csvPrice.VA.HasValue && csvPrice.VD.HasValue && csvPrice.VT.HasValue && csvPrice.VZone2.HasValue
                && csvPrice.VZone3.HasValue && csvPrice.VZone4.HasValue && csvPrice.VZone5.HasValue
                && csvPrice.VZone6.HasValue && csvPrice.VZone7.HasValue && csvPrice.VZone8.HasValue)) return null;

            // After the check above every V column has a value, so GetValueOrDefault never
            // substitutes 0 here.
            return new IntermediaryPrice
            {
                Depot = csvPrice.Depot,
                CustomerKey = csvPrice.Key,
                Weight = csvPrice.Gewicht,
                Price_2 = csvPrice.VZone2.GetValueOrDefault(),
                Price_3 = csvPrice.VZone3.GetValueOrDefault(),
                Price_4 = csvPrice.VZone4.GetValueOrDefault(),
                Price_5 = csvPrice.VZone5.GetValueOrDefault(),
                Price_6 = csvPrice.VZone6.GetValueOrDefault(),
                Price_7 = csvPrice.VZone7.GetValueOrDefault(),
                Price_8 = csvPrice.VZone8.GetValueOrDefault(),
                Price_T = csvPrice.VT.GetValueOrDefault(),
                Price_A = csvPrice.VA.GetValueOrDefault(),
                Price_D = csvPrice.VD.GetValueOrDefault()
            };
        }

        /// <summary>
        /// The depot is cut from the key, so the key must be at least six characters, or nine when
        /// it contains "atdpt", or slicing throws.
        /// </summary>
        public static Customer ToCustomer(this GlsCustomer glsCustomer)
        {
            // Id keeps the full key while Depot takes only its prefix. For example, a
            // twelve-character key without "atdpt" gives a depot of its first six characters.
            return new Customer
            {
                Id = glsCustomer.Key,
                Depot = ParseDepotFromKey(glsCustomer.Key),
                FirstName = glsCustomer.Vorname,
                LastName = glsCustomer.Nachname,
                Address = glsCustomer.Adresse,
                Clerk = glsCustomer.Sachbearbeiter,
                City = glsCustomer.Ort,
                Country = glsCustomer.Land,
                Zip = glsCustomer.PLZ,
                CustomerNumber = glsCustomer.KundenNummerIntern,
                Uid = glsCustomer.UID,
            };
        }

        /// <summary>
        /// The key must not be null, because Contains is called on it before any slicing.
        /// </summary>
        private static string ParseDepotFromKey(string glsCustomerKey)
        {
            // Contains with a string argument is ordinal and case-sensitive, so a key holding
            // "ATDPT" takes the six-character branch.
            if (glsCustomerKey.Contains("atdpt")) return glsCustomerKey[..9];
            return glsCustomerKey[..6];
        }

        /// <summary>
        /// Copies the weight step and zone prices only; depot, customer key and identity stay unset
        /// so the copy can be attached to another customer.
        /// </summary>
        public static Price CopyFrom(this Price oldPrice)
        {
            Price newPrice = new()
            {
                Weight = oldPrice.Weight,
                Price_2 = oldPrice.Price_2,
                Price_3 = oldPrice.Price_3,
                Price_4 = oldPrice.Price_4,
                Price_5 = oldPrice.Price_5,
                Price_6 = oldPrice.Price_6,
                Price_7 = oldPrice.Price_7,
                Price_8 = oldPrice.Price_8,
                Price_A = oldPrice.Price_A,
                Price_D = oldPrice.Price_D,
                Price_T = oldPrice.Price_T
            };
            return newPrice;
        }
        /// <summary>
        /// Builds an intermediary price from a customer price with the same weight and zone values.
        /// </summary>
        public static IntermediaryPrice CopyFromPrice(this Price oldPrice)
        {
            // The property names match between Price and IntermediaryPrice, so CalculateIgAmount
            // reads the same column from both. If a customer's intermediary prices are copied from
            // its own prices, the zone difference there is 0 and the IG amount is just the
            // modifications.
            IntermediaryPrice newPrice = new()
            {
                Weight = oldPrice.Weight,
                Price_2 = oldPrice.Price_2,
                Price_3 = oldPrice.Price_3,
                Price_4 = oldPrice.Price_4,
                Price_5 = oldPrice.Price_5,
                Price_6 = oldPrice.Price_6,
                Price_7 = oldPrice.Price_7,
                Price_8 = oldPrice.Price_8,
                Price_A = oldPrice.Price_A,
                Price_D = oldPrice.Price_D,
                Price_T = oldPrice.Price_T
            };
            return newPrice;
        }

        /// <summary>
        /// Only code and price are carried over; every other property keeps what the parameterless
        /// constructor gives it.
        /// </summary>
        public static ServicePrice CopyFrom(this ServicePrice oldServicePrice)
        {
            ServicePrice newServicePrice = new()
            {
                Code = oldServicePrice.Code,
                Price = oldServicePrice.Price
            };
            return newServicePrice;
        }

        /// <summary>
        /// The same two-property copy as for ServicePrice, for the custom service list.
        /// </summary>
        public static CustomServicePrice CopyFrom(this CustomServicePrice oldServicePrice)
        {
            CustomServicePrice newServicePrice = new()
            {
                Code = oldServicePrice.Code,
                Price = oldServicePrice.Price
            };
            return newServicePrice;
        }

        /// <summary>
        /// Code and price only, matching the other service copies.
        /// </summary>
        public static InvoiceService CopyFrom(this InvoiceService oldInvoiceService)
        {
            InvoiceService newService = new()
            {
                Code = oldInvoiceService.Code,
                Price = oldInvoiceService.Price
            };
            return newService;
        }

        /// <summary>
        /// Name and amount only; any owner or identity property of the source is not copied.
        /// </summary>
        public static Surcharge CopyFrom(this Surcharge oldSurcharge)
        {
            Surcharge newSurcharge = new()
            {
                Name = oldSurcharge.Name,
                Amount = oldSurcharge.Amount
            };
            return newSurcharge;
        }

        /// <summary>
        /// Unlike the default-list getters below, a missing tenant raises an exception instead of
        /// returning null, so callers always receive a non-null tenant.
        /// </summary>
        public static Tenant GetTenant(this ApplicationDbContext db, string tenantName)
        {
            // SingleOrDefault throws if two tenants share the name.
            var tenant = db.Tenants.SingleOrDefault(x => x.Name == tenantName);

            if (tenant is null)
            {
                throw new InvalidOperationException("Tenant is null");
            }

            return tenant;
        }

        /// <summary>
        /// Default lists are stored on the customer with Id "default"; each of these returns null
        /// when that customer is absent.
        /// </summary>
        public static IEnumerable<ServicePrice> GetDefaultServicePrices(this ApplicationDbContext db)
        {
            // Include loads the list together with the customer. ToList then returns a new list
            // holding the same tracked entities, so editing an element changes the tracked entity.
            return db.Customers.Include(x => x.ServicePrices).SingleOrDefault(x => x.Id == "default")?.ServicePrices.ToList();
        }

        public static IEnumerable<CustomServicePrice> GetDefaultCustomServicePrices(this ApplicationDbContext db)
        {
            // SingleOrDefault throws if more than one customer has Id "default", as it does in
            // each of these getters.
            return db.Customers.Include(x => x.CustomServicePrices).SingleOrDefault(x => x.Id == "default")?.CustomServicePrices.ToList();
        }

        public static IEnumerable<InvoiceService> GetDefaultInvoiceServices(this ApplicationDbContext db)
        {
            // The null-conditional returns null, not an empty list, when no default customer
            // exists, so callers must check before enumerating.
            return db.Customers.Include(x => x.InvoiceServices).SingleOrDefault(x => x.Id == "default")?.InvoiceServices.ToList();
        }

        public static IEnumerable<Price> GetDefaultPrices(this ApplicationDbContext db)
        {
            // This result is the kind of list CalculateIgAmount takes as customerPrices, and it
            // needs at least one weight step there.
            return db.Customers.Include(x => x.Prices).SingleOrDefault(x => x.Id == "default")?.Prices.ToList();
        }

        public static IEnumerable<IntermediaryPrice> GetDefaultIntermediaryPrices(this ApplicationDbContext db)
        {
            // The list may be empty even when the default customer exists. An empty list is not
            // null, so CalculateIgAmount then treats it as present.
            return db.Customers.Include(x => x.IntermediaryPrices).SingleOrDefault(x => x.Id == "default")?.IntermediaryPrices.ToList();
        }
        public static IEnumerable<Surcharge> GetDefaultSurchages(this ApplicationDbContext db)
        {
            // Surcharges are copied per item with CopyFrom(Surcharge) when assigned elsewhere;
            // this only reads them.
            return db.Customers.Include(x => x.Surcharges).SingleOrDefault(x => x.Id == "default")?.Surcharges.ToList();
        }
    }
}
