/*
 * Builds the whole SQLite schema for a billing store in one step. Up creates lookup tables,
 * tenants, customers, per-customer price lists, credits, invoices, and the parcel, service and
 * surcharge rows that hang off them, then adds an index on each foreign-key column. Down removes
 * every table again. Tables are created so each referenced table exists before a foreign key
 * points at it, and Down drops them in the reverse sense. Delete behaviour differs by link: owned
 * rows cascade with their customer or invoice, parcels only lose their links, and several credit
 * links keep the default NoAction. Decimal and date values are stored as TEXT, as the EF Core
 * SQLite provider maps them.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BelteTia.Migrations
{
    public partial class Initial : Migration
    {
        /// <summary>
        /// Runs when the migration is applied. Tenants come before Customers, Customers before
        /// Credits and the price tables, Credits before Invoices, Invoices before InvoiceServices,
        /// Parcels and Surcharges, and Parcels before ParcelServices, so every principal table
        /// exists before a dependent table's foreign key names it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Countries are keyed by their text Code, so the caller supplies the key and the
            // primary key rejects a duplicate Code. Zone is a required integer, while OldCode and
            // Name may be null. No table holds a foreign key to Countries, so Customers.Country
            // and Parcels.CountryCode are plain text and not enforced references.
            migrationBuilder.CreateTable(
                name: "Countries",
                columns: table => new
                {
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    OldCode = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Zone = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Countries", x => x.Code);
                });

            // Settings is a name/value store keyed by Name, so each setting name can occur once
            // and its Value may be null. No foreign key points at or from it.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Name);
                });

            // Tenants get an AUTOINCREMENT integer key, so SQLite never reuses an Id after
            // deletes. For example, with Ids 1 to 5, deleting 5 and inserting again yields 6, not
            // 5. LastInvoiceNumber and LastCreditNumber are required integers per tenant, and no
            // constraint here ties them to Invoices.InvoiceNumber or Credits.CreditNumber.
            migrationBuilder.CreateTable(
                name: "Tenants",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    LastInvoiceNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    LastCreditNumber = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tenants", x => x.Id);
                });

            // Customers use a TEXT primary key with no autoincrement, so every insert must supply
            // its own Id. IsIntermediary is a bool stored as INTEGER because SQLite has no boolean
            // type, and EF writes 0 or 1. CustomerNumber is a required integer with no unique
            // index, so the database does not block two customers sharing a number.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: true),
                    LastName = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Uid = table.Column<string>(type: "TEXT", nullable: true),
                    Clerk = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    Zip = table.Column<string>(type: "TEXT", nullable: true),
                    Country = table.Column<string>(type: "TEXT", nullable: true),
                    Depot = table.Column<string>(type: "TEXT", nullable: true),
                    IntermediaryId = table.Column<string>(type: "TEXT", nullable: true),
                    IsIntermediary = table.Column<bool>(type: "INTEGER", nullable: false),
                    TenantId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                    // Self-reference: IntermediaryId points at another row of Customers. With
                    // SetNull, deleting the referenced customer keeps the customers linked to it
                    // and clears their IntermediaryId instead of deleting them.
                    table.ForeignKey(
                        name: "FK_Customers_Customers_IntermediaryId",
                        column: x => x.IntermediaryId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // TenantId is nullable and SetNull, so deleting a tenant leaves its customers
                    // in place with TenantId null rather than removing them.
                    table.ForeignKey(
                        name: "FK_Customers_Tenants_TenantId",
                        column: x => x.TenantId,
                        principalTable: "Tenants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Credits carry their own totals and three parallel parcel groups suffixed A, D and I,
            // each with a nullable text date, a required count and a required decimal sum. The
            // Customer* and Clerk columns are plain text with no foreign key, so they keep what
            // was written even if the Customers row changes later. CustomerNumber is TEXT here but
            // INTEGER in Customers. IsPrinted, IsPaid and IsCanceled are INTEGER flags.
            migrationBuilder.CreateTable(
                name: "Credits",
                columns: table => new
                {
                    CreditId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreditNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: false),
                    NetSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    NetSumInclSurcharges = table.Column<decimal>(type: "TEXT", nullable: false),
                    Vat = table.Column<decimal>(type: "TEXT", nullable: false),
                    VatAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    GrossSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreditDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ParcelDateA = table.Column<string>(type: "TEXT", nullable: true),
                    ParcelCountA = table.Column<int>(type: "INTEGER", nullable: false),
                    ParcelSumA = table.Column<decimal>(type: "TEXT", nullable: false),
                    ParcelDateD = table.Column<string>(type: "TEXT", nullable: true),
                    ParcelCountD = table.Column<int>(type: "INTEGER", nullable: false),
                    ParcelSumD = table.Column<decimal>(type: "TEXT", nullable: false),
                    ParcelDateI = table.Column<string>(type: "TEXT", nullable: true),
                    ParcelCountI = table.Column<int>(type: "INTEGER", nullable: false),
                    ParcelSumI = table.Column<decimal>(type: "TEXT", nullable: false),
                    EcoSurchargeSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    TollSurchargeSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    TollSurchargeAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    ServiceSurchargeSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreditServicesSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsPrinted = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPaid = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsCanceled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerAddress = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerZip = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerCity = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerNumber = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerUid = table.Column<string>(type: "TEXT", nullable: true),
                    Clerk = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // CreditId is an AUTOINCREMENT key, so credit Ids are never reused,
                    // independent of the CreditNumber column.
                    table.PrimaryKey("PK_Credits", x => x.CreditId);
                    // Cascade: deleting a customer deletes all its credits. Parcels that pointed
                    // at those credits then get CreditId set to null through their own SetNull
                    // key.
                    table.ForeignKey(
                        name: "FK_Credits_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CustomServicePrices holds code/price pairs per customer. CustomerId is required and
            // cascades, so the list goes with its customer. Nothing makes (CustomerId, Code)
            // unique, so one customer may hold several rows with the same Code.
            migrationBuilder.CreateTable(
                name: "CustomServicePrices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomServicePrices", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CustomServicePrices_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IntermediaryPrices rows each belong to one customer and hold a Weight, a Depot and a
            // required decimal for each suffix A, D, 2 to 8 and T. Weight is REAL, the SQLite
            // floating-point type EF uses for double.
            migrationBuilder.CreateTable(
                name: "IntermediaryPrices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: false),
                    Weight = table.Column<double>(type: "REAL", nullable: false),
                    Depot = table.Column<string>(type: "TEXT", nullable: true),
                    Price_A = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_D = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_2 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_3 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_4 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_5 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_6 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_7 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_8 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_T = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IntermediaryPrices", x => x.Id);
                    // Cascade: the price rows are deleted with their customer.
                    table.ForeignKey(
                        name: "FK_IntermediaryPrices_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Prices has the same columns as IntermediaryPrices. The two tables share no key, so a
            // row in one has no enforced link to a row in the other. Rows cascade away with their
            // customer.
            migrationBuilder.CreateTable(
                name: "Prices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: false),
                    Weight = table.Column<double>(type: "REAL", nullable: false),
                    Depot = table.Column<string>(type: "TEXT", nullable: true),
                    Price_A = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_D = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_2 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_3 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_4 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_5 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_6 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_7 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_8 = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price_T = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Prices", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Prices_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ServicePrices adds NewCodes, a nullable text column, to the code/price pair that
            // CustomServicePrices also has. As there, each row needs a customer and cascades with
            // it.
            migrationBuilder.CreateTable(
                name: "ServicePrices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    NewCodes = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServicePrices", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ServicePrices_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Invoices follow the Credits layout and add three ClimaProtect columns
            // (NetSumInclClimaProtect, ClimaProtectSurcharge, ClimaProtectAmount) plus a nullable
            // CreditId. InvoiceDate is a DateTime stored as TEXT, so comparisons done inside
            // SQLite act on the stored text form.
            migrationBuilder.CreateTable(
                name: "Invoices",
                columns: table => new
                {
                    InvoiceId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InvoiceNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: false),
                    CreditId = table.Column<int>(type: "INTEGER", nullable: true),
                    NetSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    NetSumInclSurcharges = table.Column<decimal>(type: "TEXT", nullable: false),
                    NetSumInclClimaProtect = table.Column<decimal>(type: "TEXT", nullable: false),
                    ClimaProtectSurcharge = table.Column<decimal>(type: "TEXT", nullable: false),
                    Vat = table.Column<decimal>(type: "TEXT", nullable: false),
                    VatAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    GrossSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    InvoiceDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ParcelDateA = table.Column<string>(type: "TEXT", nullable: true),
                    ParcelCountA = table.Column<int>(type: "INTEGER", nullable: false),
                    ParcelSumA = table.Column<decimal>(type: "TEXT", nullable: false),
                    ParcelDateD = table.Column<string>(type: "TEXT", nullable: true),
                    ParcelCountD = table.Column<int>(type: "INTEGER", nullable: false),
                    ParcelSumD = table.Column<decimal>(type: "TEXT", nullable: false),
                    ParcelDateI = table.Column<string>(type: "TEXT", nullable: true),
                    ParcelCountI = table.Column<int>(type: "INTEGER", nullable: false),
                    ParcelSumI = table.Column<decimal>(type: "TEXT", nullable: false),
                    EcoSurchargeSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    ClimaProtectAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TollSurchargeSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    TollSurchargeAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    ServiceSurchargeSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    InvoiceServicesSum = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsPrinted = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPaid = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsCanceled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerAddress = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerZip = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerCity = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerNumber = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerUid = table.Column<string>(type: "TEXT", nullable: true),
                    Clerk = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Invoices", x => x.InvoiceId);
                    // No onDelete is given, so the MigrationBuilder default NoAction applies.
                    // While SQLite enforces foreign keys, a credit that an invoice still points at
                    // can't be deleted until that invoice's CreditId is cleared or the invoice is
                    // removed.
                    table.ForeignKey(
                        name: "FK_Invoices_Credits_CreditId",
                        column: x => x.CreditId,
                        principalTable: "Credits",
                        principalColumn: "CreditId");
                    // Cascade: deleting a customer removes its invoices, and through them the
                    // InvoiceServices and Surcharges rows that cascade from Invoices.
                    table.ForeignKey(
                        name: "FK_Invoices_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // InvoiceServices rows may point at a customer, an invoice, a credit, any mix of
            // these, or none, since all three foreign keys are nullable. A row tied to both a
            // customer and that customer's invoice is reached by two cascade paths, and either one
            // deletes it.
            migrationBuilder.CreateTable(
                name: "InvoiceServices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: true),
                    InvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreditId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoiceServices", x => x.Id);
                    // Credit link with the default NoAction, as on Invoices: a credit still
                    // referenced here can't be deleted while foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_InvoiceServices_Credits_CreditId",
                        column: x => x.CreditId,
                        principalTable: "Credits",
                        principalColumn: "CreditId");
                    // Cascade on CustomerId: rows tied to a customer go when that customer is
                    // deleted.
                    table.ForeignKey(
                        name: "FK_InvoiceServices_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade on InvoiceId: rows go with their invoice.
                    table.ForeignKey(
                        name: "FK_InvoiceServices_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "InvoiceId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Parcels hold one row per parcel with weight, amounts, address fields and three
            // INTEGER flags. InvoiceNumber (nullable TEXT) and InvoiceDate (required DateTime) are
            // plain columns, not tied by any key to Invoices, while InvoiceId is the enforced
            // link. Amounts are decimals stored as TEXT, and ParcelWeight is REAL.
            migrationBuilder.CreateTable(
                name: "Parcels",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Depot = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: true),
                    InvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreditId = table.Column<int>(type: "INTEGER", nullable: true),
                    InvoiceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    InvoiceDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ParcelNumber = table.Column<string>(type: "TEXT", nullable: true),
                    ParcelDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ParcelWeight = table.Column<double>(type: "REAL", nullable: false),
                    IgAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CustomServices = table.Column<string>(type: "TEXT", nullable: true),
                    ServicesAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CustomServicesAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Modification = table.Column<decimal>(type: "TEXT", nullable: false),
                    ParcelType = table.Column<string>(type: "TEXT", nullable: true),
                    AdditionalText = table.Column<string>(type: "TEXT", nullable: true),
                    ProductNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    CountryCode = table.Column<string>(type: "TEXT", nullable: true),
                    Zip = table.Column<string>(type: "TEXT", nullable: true),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    Street = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    IsReturnParcel = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsGoodWillParcel = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsNewParcel = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Parcels", x => x.Id);
                    // All three Parcels foreign keys use SetNull, so deleting a credit, customer
                    // or invoice keeps the parcel and clears only that link. For example, take a
                    // parcel that points at customer C and at one of C's invoices. Deleting C
                    // cascades to the invoice, and the parcel stays with both CustomerId and
                    // InvoiceId null.
                    table.ForeignKey(
                        name: "FK_Parcels_Credits_CreditId",
                        column: x => x.CreditId,
                        principalTable: "Credits",
                        principalColumn: "CreditId",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_Parcels_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_Parcels_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "InvoiceId",
                        onDelete: ReferentialAction.SetNull);
                });

            // Surcharges attach a named decimal Amount to a customer, an invoice or a credit, and
            // all three links are nullable. The customer and invoice links cascade, while the
            // credit link keeps the default NoAction.
            migrationBuilder.CreateTable(
                name: "Surcharges",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerId = table.Column<string>(type: "TEXT", nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    InvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreditId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Surcharges", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Surcharges_Credits_CreditId",
                        column: x => x.CreditId,
                        principalTable: "Credits",
                        principalColumn: "CreditId");
                    table.ForeignKey(
                        name: "FK_Surcharges_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Surcharges_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "InvoiceId",
                        onDelete: ReferentialAction.Cascade);
                });

            // ParcelServices rows each require a parcel, because ParcelId is non-null, and
            // deleting a parcel cascades to its services. Parcels survive customer, invoice and
            // credit deletes through SetNull, so their services survive those deletes too.
            migrationBuilder.CreateTable(
                name: "ParcelServices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    NewCode = table.Column<string>(type: "TEXT", nullable: true),
                    GlsPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    ParcelId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ParcelServices", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ParcelServices_Parcels_ParcelId",
                        column: x => x.ParcelId,
                        principalTable: "Parcels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One non-unique index per foreign-key column follows. SQLite does not index
            // foreign-key columns by itself, so these indexes spare joins by owner, and the
            // cascade and SetNull lookups on parent deletes, from scanning whole tables. They come
            // after all CreateTable calls because each needs its table to exist.
            migrationBuilder.CreateIndex(
                name: "IX_Credits_CustomerId",
                table: "Credits",
                column: "CustomerId");

            // Indexes the self-reference, so clearing IntermediaryId when a customer is deleted
            // can find the linked customers directly.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_IntermediaryId",
                table: "Customers",
                column: "IntermediaryId");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_TenantId",
                table: "Customers",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomServicePrices_CustomerId",
                table: "CustomServicePrices",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_IntermediaryPrices_CustomerId",
                table: "IntermediaryPrices",
                column: "CustomerId");

            // Indexes the nullable CreditId. In a non-unique SQLite index, any number of rows may
            // hold null.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_CreditId",
                table: "Invoices",
                column: "CreditId");

            migrationBuilder.CreateIndex(
                name: "IX_Invoices_CustomerId",
                table: "Invoices",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceServices_CreditId",
                table: "InvoiceServices",
                column: "CreditId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceServices_CustomerId",
                table: "InvoiceServices",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceServices_InvoiceId",
                table: "InvoiceServices",
                column: "InvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_Parcels_CreditId",
                table: "Parcels",
                column: "CreditId");

            // Parcels get three separate single-column indexes, one for each SetNull link.
            migrationBuilder.CreateIndex(
                name: "IX_Parcels_CustomerId",
                table: "Parcels",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_Parcels_InvoiceId",
                table: "Parcels",
                column: "InvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_ParcelServices_ParcelId",
                table: "ParcelServices",
                column: "ParcelId");

            migrationBuilder.CreateIndex(
                name: "IX_Prices_CustomerId",
                table: "Prices",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_ServicePrices_CustomerId",
                table: "ServicePrices",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_Surcharges_CreditId",
                table: "Surcharges",
                column: "CreditId");

            migrationBuilder.CreateIndex(
                name: "IX_Surcharges_CustomerId",
                table: "Surcharges",
                column: "CustomerId");

            // Surcharges, like InvoiceServices and Parcels, gets one index for each of its three
            // foreign keys.
            migrationBuilder.CreateIndex(
                name: "IX_Surcharges_InvoiceId",
                table: "Surcharges",
                column: "InvoiceId");
        }

        /// <summary>
        /// Reverts Up by dropping all fourteen tables, which removes their data. In SQLite,
        /// dropping a table also drops its indexes, so no DropIndex calls are needed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Countries and Settings have no foreign keys in either direction, so their place in
            // this sequence doesn't matter.
            migrationBuilder.DropTable(
                name: "Countries");

            migrationBuilder.DropTable(
                name: "CustomServicePrices");

            migrationBuilder.DropTable(
                name: "IntermediaryPrices");

            migrationBuilder.DropTable(
                name: "InvoiceServices");

            // ParcelServices goes before Parcels because it references Parcels.Id.
            migrationBuilder.DropTable(
                name: "ParcelServices");

            migrationBuilder.DropTable(
                name: "Parcels");

            migrationBuilder.DropTable(
                name: "Prices");

            migrationBuilder.DropTable(
                name: "ServicePrices");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "Surcharges");

            // Invoices, Credits, Customers and Tenants are dropped last, after the tables listed
            // before them, so dependent tables go before the tables they reference.
            migrationBuilder.DropTable(
                name: "Invoices");

            // Credits goes after Invoices, InvoiceServices, Surcharges and Parcels, which all
            // reference it through CreditId.
            migrationBuilder.DropTable(
                name: "Credits");

            migrationBuilder.DropTable(
                name: "Customers");

            migrationBuilder.DropTable(
                name: "Tenants");
        }
    }
}
