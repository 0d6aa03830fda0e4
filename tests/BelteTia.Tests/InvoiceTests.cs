/*
 * Runs the invoice and credit logic of InvoicesViewModel on invoices stored in the test database
 * and checks what is saved. It covers recalculating an invoice's parcel prices, surcharges and
 * totals, and creating a credit for a customer with an intermediary. It also fills the shipped
 * HTML template for an invoice, a credit and a payment reminder, then turns it into a PDF.
 * StoreInvoice and Parcel build the same four parcels for the first two tests, so their expected
 * amounts trace back to the one 5 kg price step set there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;
using BelteTia.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BelteTia.Tests
{
    [Collection("Database")]
    public class InvoiceTests
    {
        [Fact]
        public void RecalculateInvoice_RepricesAnInvoiceLoadedAsTheParcelsPageLoadsIt()
        {
            TestDatabase.Create();
            var invoiceId = StoreInvoice("ATU12345678", withIntermediary: false);
            List<Parcel> parcels;
            using (var db = new ApplicationDbContext())
            {
                // Only parcel 2 is loaded, with its invoice and that invoice's customer, and the
                // context closes before the call. The invoice therefore reaches RecalculateInvoice
                // detached and holding just this parcel, while the four sums below are read from a
                // fresh context.
                parcels = db.Parcels.Include(x => x.ParcelServices).Include(x => x.Customer).Include(x => x.Invoice).ThenInclude(i => i.Customer).Where(x => x.ParcelNumber == "2").ToList();
            }

            InvoicesViewModel.RecalculateInvoice(new[] { parcels[0].Invoice });

            using (var db = new ApplicationDbContext())
            {
                var invoice = db.Invoices.Include(x => x.Parcels).Single(x => x.InvoiceId == invoiceId);
                // 4 + 2.50 (Austria, service 2), 6 (Germany), 10 (zone 4), 0 (goodwill).
                Assert.Equal(new[] { 6.5m, 6m, 10m, 0m }, invoice.Parcels.OrderBy(x => x.ParcelNumber).Select(x => x.Sum));
                // NetSum adds the four parcel sums, and the surcharge sums stored by StoreInvoice,
                // 1, 0.48 and 2, come through unchanged.
                Assert.Equal(22.5m, invoice.NetSum);
                Assert.Equal((1m, 0.48m, 2m), (invoice.EcoSurchargeSum, invoice.TollSurchargeSum, invoice.ServiceSurchargeSum));
                // 22.5 + 1 + 0.48 + 2 = 25.98.
                Assert.Equal(25.98m, invoice.NetSumInclSurcharges);
                // KlimaProtect's amount of 0.02 acts as a rate: 25.98 × 0.02 = 0.5196, rounded to
                // 0.52, and 25.98 + 0.52 = 26.5.
                Assert.Equal(0.52m, invoice.ClimaProtectAmount);
                Assert.Equal(26.5m, invoice.NetSumInclClimaProtect);
                // The ATU UID gives 20 %: 26.5 × 0.2 = 5.3, so the gross sum is 31.8.
                Assert.Equal(5.3m, invoice.VatAmount);
                Assert.Equal(31.8m, invoice.GrossSum);
                // The goodwill parcel counts toward zone A's parcel count but adds 0 to its sum.
                Assert.Equal((2, 6.5m), (invoice.ParcelCountA, invoice.ParcelSumA));
                Assert.Equal((1, 6m), (invoice.ParcelCountD, invoice.ParcelSumD));
                Assert.Equal((1, 10m), (invoice.ParcelCountI, invoice.ParcelSumI));
            }
        }

        [Fact]
        public void CreateCredit_CopiesTheParcelsPricedWithTheIntermediaryPriceSubtracted()
        {
            TestDatabase.Create();
            // The German UID makes the VAT rate 0, and this customer gets an intermediary.
            var invoiceId = StoreInvoice("DE123456789", withIntermediary: true);
            using (var db = new ApplicationDbContext())
            {
                var invoice = db.Invoices.Include(x => x.Parcels).ThenInclude(x => x.ParcelServices).Single(x => x.InvoiceId == invoiceId);
                // The customer is loaded explicitly together with its Intermediary, since the
                // credit amounts below depend on the intermediary prices.
                db.Entry(invoice).Reference(x => x.Customer).Query().Include(x => x.Intermediary).Load();

                var credit = InvoicesViewModel.CreateCredit(invoice, db);
                invoice.Credit = credit;
                db.Credits.Add(credit);
                db.SaveChanges();

                // Each credit parcel holds the customer price minus the intermediary price of the
                // 5 kg step: 4 - 3, 6 - 5, 10 - 7, and 0 for the goodwill parcel, and no services
                // are credited.
                Assert.Equal(new[] { 1m, 1m, 3m, 0m }, credit.Parcels.OrderBy(x => x.ParcelNumber).Select(x => x.IgAmount));
                Assert.All(credit.Parcels, x => Assert.Equal(0m, x.ServicesAmount));
                // Net sum 1 + 1 + 3 = 5; with VAT 0 the gross sum equals it.
                Assert.Equal((5m, 0m, 0m, 5m), (credit.NetSum, credit.Vat, credit.VatAmount, credit.GrossSum));
                Assert.Equal((2, 1, 1), (credit.ParcelCountA, credit.ParcelCountD, credit.ParcelCountI));
            }

            using (var db = new ApplicationDbContext())
            {
                var invoiceParcels = db.Parcels.Include(x => x.ParcelServices).Where(x => x.Invoice.InvoiceId == invoiceId).ToList();
                Assert.Equal(4, invoiceParcels.Count);
                // The invoice's parcels keep the 99 set by Parcel, so the credit holds copies
                // rather than the same rows.
                Assert.All(invoiceParcels, x => Assert.Equal(99m, x.IgAmount));
                Assert.Equal(4, db.Parcels.Count(x => x.Credit != null && x.Invoice == null));
                // Parcels 1 and 4 each carry one service; four services in all means the copies
                // got services of their own.
                Assert.Equal(4, db.ParcelServices.Count());
            }
        }

        [Fact]
        public void InvoiceHtml_FromTheShippedTemplateDropsEmptyRowsAndConvertsToPdf()
        {
            // The de-AT culture formats the template's numbers and currency, hence "€ 31,80"; the
            // setting stays on the test thread after the test.
            CultureInfo.CurrentCulture = new CultureInfo("de-AT");
            var template = File.ReadAllText(ApplicationSettings.InvoiceTemplatePath);
            var parcels = new List<Parcel> { Parcel("1", "AT", 2, "2"), Parcel("3", "FR", 1, null) };
            var customer = new Customer { FirstName = "Muster & Co" };
            var invoice = new Invoice
            {
                InvoiceNumber = 20240001, Customer = customer, CustomerName = customer.Name, Vat = 0.2m, Parcels = new ObservableCollection<Parcel>(parcels),
                ParcelCountA = 1, ParcelSumA = 99m, ParcelCountI = 1, ParcelSumI = 99m, EcoSurchargeSum = 1.5m, GrossSum = 31.8m
            };

            var html = InvoicesViewModel.GetInvoiceHtmlFromTemplate(template, invoice, invoice.Vat, parcels, false);

            // No "##" placeholder may survive, and the DetailTemplate row appears once per parcel.
            Assert.DoesNotContain("##", html);
            Assert.Equal(2, Regex.Matches(html, "id=\"DetailTemplate\"").Count);
            // Invoice number 20240001 is shown as 2024-0001, and the customer name comes out
            // HTML-encoded.
            Assert.Contains("Rechnung 2024-0001", html);
            Assert.Contains("Muster &amp; Co", html);
            Assert.Contains("€ 31,80", html);
            Assert.Contains("id=\"CountrySumA\"", html);
            Assert.Contains("id=\"CountrySumI\"", html);
            Assert.DoesNotContain("id=\"CountrySumD\"", html);
            Assert.Contains("id=\"EcoSurcharge\"", html);
            Assert.DoesNotContain("id=\"TollSurcharge\"", html);
            Assert.DoesNotContain("id=\"ServiceSurcharge\"", html);
            Assert.DoesNotContain("id=\"InvoiceServices\"", html);
            Assert.Contains("id=\"ClimaProtectAmount\"", html);
            Assert.DoesNotContain("id=\"reversecharge\"", html);

            // The credit leaves Vat at its default; its HTML drops the KlimaProtect and surcharge
            // total rows and shows the reverse-charge row, which the 20 % invoice does not.
            var credit = new Credit { CreditNumber = 20240002, Customer = customer, Parcels = invoice.Parcels, ParcelCountA = 1, ParcelCountI = 1 };
            var creditHtml = InvoicesViewModel.GetInvoiceHtmlFromTemplate(template, credit, credit.Vat, parcels, false);
            Assert.DoesNotContain("##", creditHtml);
            Assert.Contains("Gutschrift 2024-0002", creditHtml);
            Assert.DoesNotContain("id=\"ClimaProtectAmount\"", creditHtml);
            Assert.DoesNotContain("id=\"NetSumInclSurcharges\"", creditHtml);
            Assert.Contains("id=\"reversecharge\"", creditHtml);

            // Passing true as the last argument turns the title into a payment reminder for the
            // same invoice.
            var reminderHtml = InvoicesViewModel.GetInvoiceHtmlFromTemplate(template, invoice, invoice.Vat, parcels, true);
            Assert.Contains("Zahlungserinnerung zu Rechnung 2024-0001", reminderHtml);

            var pdf = InvoicesViewModel.PdfConvert(html, "Rechnung - 2024-0001.pdf");
            // Only the first four bytes are checked, the PDF file signature.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        }

        /// <summary>
        /// A customer whose 5 kg step costs 4 (Austria), 6 (Germany) and 10 (zone 4), with an
        /// intermediary price of 3, 5 and 7, and an invoice with four parcels; parcel 4 is goodwill.
        /// </summary>
        private static int StoreInvoice(string uid, bool withIntermediary)
        {
            using var db = new ApplicationDbContext();
            var customer = new Customer
            {
                Id = "AT0001", FirstName = "Muster", CustomerNumber = 1, Uid = uid,
                Intermediary = withIntermediary ? new Customer { Id = "AT0002", FirstName = "Vermittler", IsIntermediary = true } : null,
                Prices = new ObservableCollection<Price> { new() { Weight = 5, Price_A = 4m, Price_D = 6m, Price_4 = 10m } },
                IntermediaryPrices = new ObservableCollection<IntermediaryPrice> { new() { Weight = 5, Price_A = 3m, Price_D = 5m, Price_4 = 7m } },
                ServicePrices = new ObservableCollection<ServicePrice> { new() { Code = "2", Price = 2.5m } }
            };
            // Vat comes from GetVat, so the two tests differ in VAT only through the UID they
            // pass.
            var invoice = new Invoice
            {
                Customer = customer, Vat = Calculation.GetVat(uid),
                EcoSurchargeSum = 1m, TollSurchargeAmount = 0.16m, TollSurchargeSum = 0.48m, ServiceSurchargeSum = 2m,
                Surcharges = new ObservableCollection<Surcharge> { new() { Name = "KlimaProtect", Amount = 0.02m } },
                Parcels = new ObservableCollection<Parcel>
                {
                    Parcel("1", "AT", 2, "2"), Parcel("2", "DE", 3, null), Parcel("3", "FR", 1, null), Parcel("4", "AT", 2, "2", goodwill: true)
                }
            };
            db.Invoices.Add(invoice);
            db.SaveChanges();
            return invoice.InvoiceId;
        }

        /// <summary>
        /// Every parcel gets the same date, the new-layout flag and IgAmount 99, a value no
        /// calculation here produces, so copied or untouched parcels can be told apart; each
        /// service costs 1 in GLS price.
        /// </summary>
        private static Parcel Parcel(string number, string country, double weight, string service, bool goodwill = false) => new()
        {
            ParcelNumber = number, CountryCode = country, ParcelWeight = weight, ParcelDate = new DateTime(2024, 1, 15),
            IsNewParcel = true, IsGoodWillParcel = goodwill, IgAmount = 99m,
            ParcelServices = new ObservableCollection<ParcelService>(service == null ? new ParcelService[0] : new[] { new ParcelService { Name = service, GlsPrice = 1m } })
        };
    }
}
