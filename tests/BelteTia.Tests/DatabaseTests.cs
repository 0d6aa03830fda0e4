/*
 * Exercises the EF Core model against the database that TestDatabase.Create prepares at the start
 * of each test. The tests cover the migration history, what the tables store and load back, what
 * deleting a customer removes, and how MainViewModel.EnsureCataloguesInitialized seeds the
 * catalogues. Each step opens a fresh ApplicationDbContext, so every check reads what was saved
 * rather than what a context still tracks.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;
using BelteTia.ViewModels;
using BelteTia.ViewModels.SettingsViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Xunit;

namespace BelteTia.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel; ImportTests and InvoiceTests join the
    /// same collection and also recreate the database.
    /// </summary>
    [Collection("Database")]
    public class DatabaseTests
    {
        [Fact]
        public void Migration_CreatesTheModelsTablesAndDownRemovesThem()
        {
            TestDatabase.Create(seeded: false);

            using var db = new ApplicationDbContext();
            // Migration IDs have the form timestamp_Name, so the second part is the name; exactly
            // one migration, Initial, is applied.
            Assert.Equal(new[] { "Initial" }, db.Database.GetAppliedMigrations().Select(x => x.Split('_')[1]));
            // This is false only while the model matches the last migration snapshot, so a model
            // change without a new migration fails here.
            Assert.False(db.Database.HasPendingModelChanges());

            // Migrating to Migration.InitialDatabase runs every migration's Down, back to an empty
            // schema.
            db.GetService<IMigrator>().Migrate(Migration.InitialDatabase);
            // Scalar SqlQueryRaw needs the column named Value; SQLite's own tables and EF's
            // history table are excluded, so any table left here is one that Down does not drop.
            Assert.Empty(db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'").AsEnumerable().Where(x => !x.StartsWith("__EF")));
        }

        [Fact]
        public void Tables_TakeCustomerInvoiceParcelsServicesAndCredit()
        {
            TestDatabase.Create(seeded: false);
            using (var db = new ApplicationDbContext())
            {
                var customer = new Customer { Id = "12345", FirstName = "Anna", CustomerNumber = 45 };
                var invoice = new Invoice { Customer = customer, InvoiceNumber = 20240001, Parcels = new ObservableCollection<Parcel>() };
                invoice.Parcels.Add(new Parcel
                {
                    ParcelNumber = "1",
                    ParcelServices = new ObservableCollection<ParcelService> { new() { Name = "2", GlsPrice = 1.5m }, new() { Name = "8", GlsPrice = 2m } }
                });
                db.Invoices.Add(invoice);
                db.Credits.Add(new Credit { Customer = customer, CreditNumber = 7, GrossSum = 12m });
                db.SaveChanges();
            }

            using (var db = new ApplicationDbContext())
            {
                var invoice = db.Invoices.Include(x => x.Customer).Include(x => x.Parcels).ThenInclude(x => x.ParcelServices).Single();
                // Only FirstName was set, yet Name reads back "Anna".
                Assert.Equal("Anna", invoice.Customer.Name);
                // GlsSum adds the services' GlsPrice values, 1.5 + 2.
                Assert.Equal(3.5m, invoice.GlsSum);
                // Services joins the service names in stored order, "2" then "8".
                Assert.Equal("28", invoice.Parcels.Single().Services);
                // The credit is reached through its customer's Id, so it and the invoice point at
                // the one customer row.
                Assert.Equal(12m, db.Credits.Single(x => x.Customer.Id == "12345").GrossSum);
            }
        }

        [Fact]
        public void DeletingACustomer_RemovesInvoicesAndPricesAndKeepsParcels()
        {
            TestDatabase.Create(seeded: false);
            using (var db = new ApplicationDbContext())
            {
                // The customer owns one price and one parcel not yet invoiced, and a second parcel
                // belongs to the customer's invoice.
                var customer = new Customer
                {
                    Id = "12345",
                    Prices = new ObservableCollection<Price> { new() { Weight = 1, Price_A = 3m } },
                    NotInvoicedParcels = new ObservableCollection<Parcel> { new() { ParcelNumber = "open" } }
                };
                db.Invoices.Add(new Invoice { Customer = customer, Parcels = new ObservableCollection<Parcel> { new() { ParcelNumber = "billed" } } });
                db.SaveChanges();
            }

            using (var db = new ApplicationDbContext())
            {
                // Find loads the customer without its invoices, prices or parcels, so the effects
                // checked below come from the database's delete rules rather than from tracked
                // children.
                db.Customers.Remove(db.Customers.Find("12345"));
                db.SaveChanges();
            }

            using (var db = new ApplicationDbContext())
            {
                // Invoices and prices go with the customer; both parcels stay, with their customer
                // and invoice links emptied, including the billed parcel whose invoice was
                // deleted.
                Assert.Empty(db.Invoices);
                Assert.Empty(db.Prices);
                var parcels = db.Parcels.Include(x => x.Customer).Include(x => x.Invoice).OrderBy(x => x.ParcelNumber).ToList();
                Assert.Equal(new[] { "billed", "open" }, parcels.Select(x => x.ParcelNumber));
                Assert.All(parcels, x => { Assert.Null(x.Customer); Assert.Null(x.Invoice); });
            }
        }

        [Fact]
        public void EnsureCataloguesInitialized_SeedsOnceAndRestoresKlimaProtect()
        {
            TestDatabase.Create(seeded: false);
            using (var db = new ApplicationDbContext())
            {
                // Unseeded, there are no default prices, and GetTenant throws for a tenant that
                // does not exist.
                Assert.Null(db.GetDefaultPrices());
                Assert.Throws<InvalidOperationException>(() => db.GetTenant(BaseSettings.TenantName));
            }

            // The call returns true both times, and the second call adds no rows to any of the
            // seven counted tables.
            Assert.True(MainViewModel.EnsureCataloguesInitialized());
            var counts = Counts();
            Assert.True(MainViewModel.EnsureCataloguesInitialized());
            Assert.Equal(counts, Counts());

            using (var db = new ApplicationDbContext())
            {
                Assert.Equal(BaseSettings.TenantName, db.GetTenant(BaseSettings.TenantName).Name);
                // A second tenant is looked up by name, so GetTenant is checked to match the name
                // rather than return the only row.
                db.Tenants.Add(new Tenant { Name = "Other" });
                db.SaveChanges();
                Assert.Equal("Other", db.GetTenant("Other").Name);
                // Each catalogue matches its generator: country count, Price_A in weight order,
                // intermediary count, service codes and the four surcharge names, while custom
                // service prices and invoice services stay empty.
                Assert.Equal(SettingsViewModel.GenerateCountries().Count(), db.Countries.Count());
                Assert.Equal(PricesViewModel.GenerateDefaultPrices(null).Select(x => x.Price_A), db.GetDefaultPrices().OrderBy(x => x.Weight).Select(x => x.Price_A));
                Assert.Equal(PricesViewModel.GenerateDefaultIntermediaryPrices(null).Count(), db.GetDefaultIntermediaryPrices().Count());
                Assert.Equal(PricesViewModel.GenerateServicePrices(null).Select(x => x.Code).OrderBy(x => x), db.GetDefaultServicePrices().Select(x => x.Code).OrderBy(x => x));
                Assert.Equal(new[] { "Eco", "KlimaProtect", "Service", "Toll" }, db.GetDefaultSurchages().Select(x => x.Name).OrderBy(x => x));
                Assert.Empty(db.GetDefaultCustomServicePrices());
                Assert.Empty(db.GetDefaultInvoiceServices());

                // Once the KlimaProtect surcharge is removed, the next call to
                // EnsureCataloguesInitialized adds it back with amount 0.
                db.Surcharges.Remove(db.Surcharges.Single(x => x.Name == "KlimaProtect"));
                db.SaveChanges();
            }

            MainViewModel.EnsureCataloguesInitialized();
            using (var db = new ApplicationDbContext())
            {
                Assert.Equal(0m, db.GetDefaultSurchages().Single(x => x.Name == "KlimaProtect").Amount);
            }
        }

        /// <summary>
        /// Row counts of seven tables in a fixed order, compared as one array before and after a
        /// repeated call.
        /// </summary>
        private static int[] Counts()
        {
            using var db = new ApplicationDbContext();
            return new[] { db.Tenants.Count(), db.Customers.Count(), db.Countries.Count(), db.Prices.Count(), db.IntermediaryPrices.Count(), db.ServicePrices.Count(), db.Surcharges.Count() };
        }
    }
}
