/*
 * Entity Framework Core context over a SQLite database file whose location comes from
 * ApplicationSettings.DatabasePath. It exposes one set per entity, maps each entity to an
 * explicitly named table, and defines the foreign-key relationships and what happens to dependent
 * rows on delete. OnConfiguring runs when a context instance first needs its options, and it
 * creates the database folder before the provider opens the file. OnModelCreating builds the
 * model, which EF Core caches per context type, so its rules apply to every instance.
 */
using BelteTia.Model;
using BelteTia.Utilities;
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace BelteTia.DataAccess
{
    /// <summary>
    /// A context instance tracks loaded entities and writes them on SaveChanges, so it is meant to
    /// be short-lived rather than shared across unrelated units of work.
    /// </summary>
    public class ApplicationDbContext : DbContext
    {
        /// <summary>
        /// The sets are virtual so a subclass can override them; each one is the entry point for
        /// querying and adding rows of its entity.
        /// </summary>
        public virtual DbSet<Customer> Customers { get; set; }
        public virtual DbSet<Parcel> Parcels { get; set; }
        public virtual DbSet<Price> Prices { get; set; }
        public virtual DbSet<IntermediaryPrice> IntermediaryPrices { get; set; }
        public virtual DbSet<Country> Countries { get; set; }
        public virtual DbSet<Setting> Settings { get; set; }
        public virtual DbSet<ServicePrice> ServicePrices { get; set; }
        public virtual DbSet<ParcelService> ParcelServices { get; set; }
        public virtual DbSet<CustomServicePrice> CustomServicePrices { get; set; }
        public virtual DbSet<InvoiceService> InvoiceServices { get; set; }
        public virtual DbSet<Surcharge> Surcharges { get; set; }
        public virtual DbSet<Invoice> Invoices { get; set; }
        public virtual DbSet<Credit> Credits { get; set; }
        public virtual DbSet<Tenant> Tenants { get; set; }

        /// <summary>
        /// Called by EF Core before the first database access of each context instance, not once
        /// per application.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // SQLite creates a missing database file but not a missing folder, so opening the
            // connection would fail on a first run without this step.
            if (!Directory.Exists(ApplicationSettings.DatabasePath.DirectoryName))
                Directory.CreateDirectory(ApplicationSettings.DatabasePath.DirectoryName);

            // The path is formatted straight into the connection string, so whatever DatabasePath
            // yields as text becomes the SQLite data source.
            optionsBuilder.UseSqlite($"Data Source={ApplicationSettings.DatabasePath};");
        }

        /// <summary>
        /// IsRequired(true) makes the dependent's foreign key mandatory. Cascade deletes children
        /// with their parent, while SetNull keeps the child and clears its key. For example,
        /// deleting a customer with two invoices, each carrying three surcharges, removes the
        /// customer, both invoices and all six surcharges. Any parcels of those invoices stay but
        /// lose their invoice link.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            /*------------------------------------------------------------------------------
             * Customer
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<Customer>().ToTable("Customers");

            // Deleting a tenant keeps its customers and clears their tenant reference, so the
            // tenant key on Customer has to be nullable.
            modelBuilder.Entity<Customer>()
                        .HasOne(x => x.Tenant)
                        .WithMany(x => x.Customers)
                        .OnDelete(DeleteBehavior.SetNull);

            // The intermediary link is optional in the same way: removing the intermediary leaves
            // its customers in place with a null reference.
            modelBuilder.Entity<Customer>()
                        .HasOne(x => x.Intermediary)
                        .WithMany(x => x.Customers)
                        .OnDelete(DeleteBehavior.SetNull);

            /*------------------------------------------------------------------------------
             * Invoice
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<Invoice>()
                        .ToTable("Invoices")
                        .HasOne(x => x.Customer)
                        .WithMany(x => x.Invoices)
                        .IsRequired(true)
                        .OnDelete(DeleteBehavior.Cascade);

            // Unlike the Customer relationship configured just above, this one sets no inverse
            // collection and no delete behaviour, so both come from EF Core conventions.
            modelBuilder.Entity<Invoice>()
                        .HasOne(x => x.Credit);

            /*------------------------------------------------------------------------------
             * Credit
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<Credit>()
                        .ToTable("Credits")
                        .HasOne(x => x.Customer)
                        .WithMany(x => x.Credits)
                        .IsRequired(true)
                        .OnDelete(DeleteBehavior.Cascade);

            /*------------------------------------------------------------------------------
             * Surcharge
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<Surcharge>()
                        .ToTable("Surcharges")
                        .HasOne(x => x.Customer)
                        .WithMany(x => x.Surcharges)
                        .OnDelete(DeleteBehavior.Cascade);

            // A surcharge hangs off both a customer and an invoice, and it is deleted when either
            // parent is deleted. The Customer side is not marked required, so a surcharge may
            // exist with only an invoice.
            modelBuilder.Entity<Surcharge>()
                        .HasOne(x => x.Invoice)
                        .WithMany(x => x.Surcharges)
                        .OnDelete(DeleteBehavior.Cascade);

            /*------------------------------------------------------------------------------
             * Parcel
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<Parcel>().ToTable("Parcels");

            // On the customer side, parcels are reachable only through NotInvoicedParcels, which
            // pairs with this navigation. Deleting the customer orphans the parcels instead of
            // removing them.
            modelBuilder.Entity<Parcel>()
                        .HasOne(x => x.Customer)
                        .WithMany(x => x.NotInvoicedParcels)
                        .OnDelete(DeleteBehavior.SetNull);

            // Deleting an invoice keeps its parcels and clears their invoice key, so they can
            // still be loaded afterwards.
            modelBuilder.Entity<Parcel>()
                        .HasOne(x => x.Invoice)
                        .WithMany(x => x.Parcels)
                        .OnDelete(DeleteBehavior.SetNull);

            // Credits follow the same rule as invoices: a deleted credit detaches its parcels
            // without deleting them.
            modelBuilder.Entity<Parcel>()
                        .HasOne(x => x.Credit)
                        .WithMany(x => x.Parcels)
                        .OnDelete(DeleteBehavior.SetNull);

            /*------------------------------------------------------------------------------
             * Parcel Service
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<ParcelService>().ToTable("ParcelServices");

            // Services belong to their parcel, so deleting a parcel deletes its services. A parcel
            // that is merely detached from a customer, invoice or credit keeps them.
            modelBuilder.Entity<ParcelService>()
                        .HasOne(x => x.Parcel)
                        .WithMany(x => x.ParcelServices)
                        .OnDelete(DeleteBehavior.Cascade);

            /*------------------------------------------------------------------------------
             * Price
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<Price>()
                        .ToTable("Prices")
                        .HasOne(x => x.Customer)
                        .WithMany(x => x.Prices)
                        .IsRequired(true)
                        .OnDelete(DeleteBehavior.Cascade);

            /*------------------------------------------------------------------------------
             * Intermediary Price
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<IntermediaryPrice>()
                        .ToTable("IntermediaryPrices")
                        .HasOne(x => x.Customer)
                        .WithMany(x => x.IntermediaryPrices)
                        .IsRequired(true)
                        .OnDelete(DeleteBehavior.Cascade);

            /*------------------------------------------------------------------------------
             * Service Price
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<ServicePrice>()
                        .ToTable("ServicePrices")
                        .HasOne(x => x.Customer)
                        .WithMany(x => x.ServicePrices)
                        .IsRequired(true)
                        .OnDelete(DeleteBehavior.Cascade);

            /*------------------------------------------------------------------------------
             * Custom Service Price
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<CustomServicePrice>()
                        .ToTable("CustomServicePrices")
                        .HasOne(x => x.Customer)
                        .WithMany(x => x.CustomServicePrices)
                        .IsRequired(true)
                        .OnDelete(DeleteBehavior.Cascade);

            /*------------------------------------------------------------------------------
             * Invoice Service
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<InvoiceService>()
                        .ToTable("InvoiceServices")
                        .HasOne(x => x.Customer)
                        .WithMany(x => x.InvoiceServices)
                        .OnDelete(DeleteBehavior.Cascade);

            // Like surcharges, an invoice service is removed when either its customer or its
            // invoice is deleted.
            modelBuilder.Entity<InvoiceService>()
                        .HasOne(x => x.Invoice)
                        .WithMany(x => x.InvoiceServices)
                        .OnDelete(DeleteBehavior.Cascade);

            /*------------------------------------------------------------------------------
             * Country
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<Country>().ToTable("Countries");


            /*------------------------------------------------------------------------------
             * Setting
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<Setting>().ToTable("Settings");

            /*------------------------------------------------------------------------------
             * Tenant
             *----------------------------------------------------------------------------*/
            modelBuilder.Entity<Tenant>().ToTable("Tenants");
        }
    }
}
