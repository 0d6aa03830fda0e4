/*
 * Drives the page that lists, generates, numbers, prints, exports, cancels and deletes invoices
 * and credits. Most commands bound in the constructor run their work on a Task.Run thread through
 * an async void Execute method. That work opens its own short-lived ApplicationDbContext and sends
 * list and Progress changes back through the WPF dispatcher. Invoices are built from a customer's
 * not-invoiced parcels, then numbered and printed to PDF; credits are copied from invoices of
 * customers that have an intermediary. Numbering shares the tenant's LastInvoiceNumber and
 * LastCreditNumber counters. PDFs come from one HTML template whose ##Type.Property## placeholders
 * are filled by reflection and converted with OpenHtmlToPdf.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FileHelpers;
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;
using BelteTia.ViewModels.csv;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OpenHtmlToPdf;
using Utilities;
using Extensions = BelteTia.Utilities.Extensions;

// ReSharper disable LoopCanBeConvertedToQuery
// ReSharper disable PossibleInvalidOperationException
// ReSharper disable AccessToDisposedClosure

namespace BelteTia.ViewModels
{
    public class InvoicesViewModel : PageViewModel
    {
        #region fields

        private ILogger _logger;
        private double _progress;
        private string _filter;
        private int _highestInvoiceNumber;
        private int _highestCreditNumber;
        private int _notInvoicedParcelsCount;
        private DateTime _invoiceDate;
        private bool _canDeleteInvoices;

        #endregion

        /// <summary>
        /// Fraction of the current batch that is done, from 0 to 1. The loops set iteration /
        /// count, sometimes rounded to two places, so the first of three items shows 0.33.
        /// </summary>
        public double Progress
        {
            get => _progress;
            set => RaisePropertyChanged(ref _progress, value);
        }

        /// <summary>
        /// Search text for SearchInvoicesCommand. An empty or null value lists every invoice and
        /// credit. A value that IdentityFilter reads as an invoice or credit identifier switches to
        /// a lookup by id.
        /// </summary>
        public string Filter
        {
            get => _filter;
            set => RaisePropertyChanged(ref _filter, value);
        }

        /// <summary>
        /// Mirrors the tenant's LastInvoiceNumber: it is loaded at start, raised while printing,
        /// and written back by UpdateHighestInvoiceNumberCommand. The next printed invoice whose
        /// number is 0 gets this value plus one.
        /// </summary>
        public int HighestInvoiceNumber
        {
            get => _highestInvoiceNumber;
            set => RaisePropertyChanged(ref _highestInvoiceNumber, value);
        }

        /// <summary>
        /// Mirrors the tenant's LastCreditNumber in the same way, for credits numbered by
        /// PrintCredits.
        /// </summary>
        public int HighestCreditNumber
        {
            get => _highestCreditNumber;
            set => RaisePropertyChanged(ref _highestCreditNumber, value);
        }

        /// <summary>
        /// Number of parcels still waiting on any customer for an invoice. GetAllNotInvoicedParcels
        /// refreshes it, and GenerateInvoices calls that after saving.
        /// </summary>
        public int NotInvoicedParcelsCount
        {
            get => _notInvoicedParcelsCount;
            set => RaisePropertyChanged(ref _notInvoicedParcelsCount, value);
        }

        /// <summary>
        /// Date stamped on new invoices by CreateInvoice and on new credits by GenerateCredits. It
        /// starts as today and can be changed before generating.
        /// </summary>
        public DateTime InvoiceDate
        {
            get => _invoiceDate;
            set => RaisePropertyChanged(ref _invoiceDate, value);
        }

        /// <summary>
        /// Invoices not yet printed, as AddInvoice sorts them. PrintInvoices moves each printed one
        /// to UnpaidInvoices, and GenerateInvoices adds new ones here.
        /// </summary>
        public ObservableCollection<Invoice> Invoices { get; set; }
        /// <summary>
        /// Printed invoices not yet paid. ToggleIsPaid moves invoices between this list and
        /// PaidInvoices.
        /// </summary>
        public ObservableCollection<Invoice> UnpaidInvoices { get; set; }
        public ObservableCollection<Invoice> PaidInvoices { get; set; }

        /// <summary>
        /// Current invoice selection. Several commands act on it when it has entries and otherwise
        /// fall back to a filtered page list; cancel, delete and toggle use only the selection.
        /// </summary>
        public List<Invoice> SelectedInvoices { get; set; }

        /// <summary>
        /// Credits not yet printed. DoneCredits holds printed ones, as AddCredit and PrintCredits
        /// sort them.
        /// </summary>
        public ObservableCollection<Credit> Credits { get; set; }
        public ObservableCollection<Credit> DoneCredits { get; set; }

        public List<Credit> SelectedCredits { get; set; }

        public ICommand PrintInvoiceCommand { get; set; }
        public ICommand ExportInvoicesCsvCommand { get; set; }
        public ICommand ExportParcelsCsvCommand { get; set; }
        public ICommand ExportCreditsCsvCommand { get; set; }
        public ICommand PrintCreditsCommand { get; set; }
        public ICommand PrintReminderCommand { get; set; }
        public ICommand EditTemplateCommand { get; set; }
        public ICommand GenerateInvoicesCommand { get; set; }
        public ICommand GenerateCreditsCommand { get; set; }
        public ICommand DeleteInvoicesCommand { get; set; }
        public ICommand DeleteCreditsCommand { get; set; }
        public ICommand TogglePaidCommand { get; set; }
        public ICommand SearchInvoicesCommand { get; set; }
        public ICommand CancelInvoicesCommand { get; set; }
        public ICommand UpdateHighestInvoiceNumberCommand { get; set; }
        public ICommand UpdateHighestCreditNumberCommand { get; set; }

        public bool CanDeleteInvoices
        {
            get => _canDeleteInvoices;
            set => RaisePropertyChanged(ref _canDeleteInvoices, value);
        }

        public InvoicesViewModel(MainViewModel mvm) : base(mvm)
        {
            _logger = BelteTia.Utilities.LoggerFactory.Instance.CreateLogger("InvoicesViewModel");
            // The collections must exist before the background loads below start, because those
            // loads clear and fill them through the dispatcher.
            Invoices = new ObservableCollection<Invoice>();
            UnpaidInvoices = new ObservableCollection<Invoice>();
            PaidInvoices = new ObservableCollection<Invoice>();
            Credits = new ObservableCollection<Credit>();
            DoneCredits = new ObservableCollection<Credit>();
            SelectedInvoices = new List<Invoice>();
            SelectedCredits = new List<Credit>();
            InvoiceDate = DateTime.Today;

            PrintInvoiceCommand = new CommandParam(ExecutePrintInvoices);
            ExportInvoicesCsvCommand = new CommandParam(ExecuteExportInvoicesCsv);
            ExportParcelsCsvCommand = new CommandParam(ExecuteExportParcelsCsv);
            ExportCreditsCsvCommand = new CommandParam(ExecuteExportCreditsCsv);
            PrintCreditsCommand = new CommandParam(ExecutePrintCredits);
            PrintReminderCommand = new CommandParam(ExecutePrintReminder);
            // Opens the HTML template file through OpenProgram.StartNotePad. Every print run reads
            // the template from disk again, so saved edits apply to the next run.
            EditTemplateCommand = new Command(() => global::Utilities.File.OpenProgram.StartNotePad(ApplicationSettings.InvoiceTemplatePath));
            GenerateInvoicesCommand = new CommandParam(ExecuteGenerateInvoices);
            GenerateCreditsCommand = new CommandParam(ExecuteGenerateCredits);
            DeleteInvoicesCommand = new CommandParam(ExecuteDeleteInvoices);
            DeleteCreditsCommand = new CommandParam(ExecuteDeleteCredits);
            TogglePaidCommand = new CommandParam(ExecuteToggleIsPaid);
            SearchInvoicesCommand = new CommandParam(ExecuteSearchInvoices);
            CancelInvoicesCommand = new CommandParam(ExecuteCancelInvoices);
            UpdateHighestInvoiceNumberCommand = new CommandParam(ExecuteUpdateHighestInvoiceNumber);
            UpdateHighestCreditNumberCommand = new CommandParam(ExecuteUpdateHighestCreditNumber);

            // The first load runs in the background, as on the other pages.
            ExecuteSearchInvoicesAndCredits(null);
            // Fills HighestInvoiceNumber and HighestCreditNumber from the tenant record. It runs
            // alongside the search, and each task uses its own context.
            ExecuteGetHighestInvoiceAndCreditNumber(null);
        }

        /// <summary>
        /// Flips IsPaid on each invoice and moves it between UnpaidInvoices and PaidInvoices, then
        /// stores all flips with one SaveChanges. The message counts every invoice passed in,
        /// including skipped ones.
        /// </summary>
        public void ToggleIsPaid(IEnumerable<Invoice> invoices)
        {
            try
            {
                if (invoices?.Any() == false) return;

                using var db = new ApplicationDbContext();
                foreach (var invoice in invoices)
                {
                    // An InvoiceId of 0 is skipped, because EF Core's Attach treats an entity with
                    // a default key as new and would insert it instead of updating it.
                    if (invoice.InvoiceId == 0) continue;

                    db.Attach(invoice);
                    // Setting the state to Modified marks every property for update, so the whole
                    // row is written back, not only IsPaid.
                    db.Entry(invoice).State = EntityState.Modified;
                    invoice.IsPaid = !invoice.IsPaid;

                    // These lists are bound to the view, so they are changed on the UI thread
                    // through Invoke. When Application.Current is null, only the database is
                    // updated.
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        if (invoice.IsPaid)
                        {
                            UnpaidInvoices.Remove(invoice);
                            PaidInvoices.Add(invoice);
                        }
                        else
                        {
                            UnpaidInvoices.Add(invoice);
                            PaidInvoices.Remove(invoice);
                        }
                    });
                }

                // One save covers the whole batch. If an exception comes first, the flags are
                // changed in memory but none are stored.
                db.SaveChanges();
                SystemMessageHandler.AddMessage($"{invoices.Count()} Rechnungen als bezahlt (de)markiert.");
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error marking credits as paid", e);
                SystemMessageHandler.AddMessage("Fehler beim Markieren der Rechnungen als bezahlt.", true);
            }
        }

        /// <summary>
        /// Deletes invoices but keeps their parcels. Each parcel goes back to the customer's
        /// NotInvoicedParcels, so the next GenerateInvoices bills it again.
        /// </summary>
        private void DeleteInvoices(IEnumerable<Invoice> invoicesToDelete)
        {
            try
            {
                if (!invoicesToDelete.Any()) return;

                var iteration = 0;
                var count = invoicesToDelete.Count();

                using (var db = new ApplicationDbContext())
                {
                    foreach (var invoice in invoicesToDelete)
                    {
                        iteration++;
                        db.Attach(invoice);
                        // Parcels are loaded explicitly because the invoice comes from the page
                        // lists and may not carry them. The loop below runs over a copy because it
                        // removes from invoice.Parcels.
                        db.Entry(invoice).Collection(x => x.Parcels).Load();

                        foreach (var parcel in invoice.Parcels.ToList())
                        {
                            var customer = invoice.Customer;
                            // A customer without a loaded list gets a new one, so the parcel can
                            // be added to it.
                            customer.NotInvoicedParcels ??= new ObservableCollection<Parcel>();
                            invoice.Customer.NotInvoicedParcels.Add(parcel);

                            parcel.Customer = invoice.Customer;
                            // Clearing Invoice unties the parcel from the invoice that is removed
                            // below, while Customer keeps it with the customer.
                            parcel.Invoice = null;

                            invoice.Parcels.Remove(parcel);
                        }

                        db.Remove(invoice);

                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // Progress counts invoices; for example, the second of four sets 0.5.
                            Progress = (double)iteration / count;
                            Invoices.Remove(invoice);
                            UnpaidInvoices.Remove(invoice);
                        });
                    }

                    // All removals and parcel moves are stored together. If anything throws before
                    // this point, none of them are stored.
                    db.SaveChanges();
                    Application.Current?.Dispatcher.Invoke(() => Progress = 1);
                    SystemMessageHandler.AddMessage($"{count} Rechnungen gelöscht");
                }
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error deleting invoices", e);
                SystemMessageHandler.AddMessage("Fehler beim Löschen der Rechnungen.", true);
            }
        }

        /// <summary>
        /// Removes credits together with their parcels and those parcels' services. Credit parcels
        /// are separate copies made by AddCreditParcelsToCredit, so unlike DeleteInvoices nothing
        /// is handed back to a customer.
        /// </summary>
        private void DeleteCredits(IEnumerable<Credit> creditsToDelete)
        {
            try
            {
                if (!creditsToDelete.Any()) return;

                var iteration = 0;
                var count = creditsToDelete.Count();

                using (var db = new ApplicationDbContext())
                {
                    foreach (var credit in creditsToDelete)
                    {
                        iteration++;
                        db.Attach(credit);
                        // Parcels and their services are loaded so every dependent row is tracked
                        // and removed in the same save.
                        db.Entry(credit).Collection(x => x.Parcels).Query().Include(s => s.ParcelServices).Load();

                        // We'll never delete credits, this is here for completeness
                        foreach (var parcel in credit.Parcels)
                        {
                            if (parcel.ParcelServices != null)
                            {
                                foreach (var service in parcel.ParcelServices) db.ParcelServices.Remove(service);
                            }

                            db.Parcels.Remove(parcel);
                        }

                        db.Remove(credit);

                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Progress = (double)iteration / count;
                            Credits.Remove(credit);
                            DoneCredits.Remove(credit);
                        });
                    }

                    db.SaveChanges();
                    Application.Current?.Dispatcher.Invoke(() => Progress = 1);
                    SystemMessageHandler.AddMessage($"{count} Gutschriften gelöscht");
                }
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error deleting credits", e);
                SystemMessageHandler.AddMessage("Fehler beim Löschen der Gutschriften.", true);
            }
        }

        /// <summary>
        /// Stores the number entered in HighestInvoiceNumber as the tenant's last issued invoice
        /// number; PrintInvoices starts at this value plus one. If that number is already taken,
        /// PrintInvoices reports it and stops its run.
        /// </summary>
        private void UpdateHighestInvoiceNumber()
        {
            using var db = new ApplicationDbContext();
            var tenant = db.GetTenant(BaseSettings.TenantName);
            tenant.LastInvoiceNumber = HighestInvoiceNumber;
            db.SaveChanges();
        }

        private void UpdateHighestCreditNumber()
        {
            using var db = new ApplicationDbContext();
            var tenant = db.GetTenant(BaseSettings.TenantName);
            tenant.LastCreditNumber = HighestCreditNumber;
            db.SaveChanges();
        }

        /// <summary>
        /// Reads both counters while the context is alive and copies them into locals. Only plain
        /// ints cross to the UI thread after the context is disposed.
        /// </summary>
        private void GetHighestInvoiceAndCreditNumber()
        {
            int highestInvoiceNumber;
            int highestCreditNumber;
            using (var db = new ApplicationDbContext())
            {
                var tenant = db.GetTenant(BaseSettings.TenantName);
                highestInvoiceNumber = tenant.LastInvoiceNumber;
                highestCreditNumber = tenant.LastCreditNumber;
            }

            Application.Current?.Dispatcher.Invoke(() =>
            {
                HighestInvoiceNumber = highestInvoiceNumber;
                HighestCreditNumber = highestCreditNumber;
            });
        }

        /// <summary>
        /// Reloads all five lists from the database. An identifier starting with "invoice" or
        /// "credit" fetches one row by id. Any other filter is matched as case-insensitive text
        /// against every readable property of each invoice and credit, and an empty or null filter
        /// accepts every row.
        /// </summary>
        private void SearchInvoicesAndCredits(string filter)
        {
            // The lists are cleared first on the UI thread, so a search replaces earlier results
            // instead of adding to them.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Invoices.Clear();
                UnpaidInvoices.Clear();
                PaidInvoices.Clear();

                Credits.Clear();
                DoneCredits.Clear();
            });

            using var db = new ApplicationDbContext();
            var idFilter = new IdentityFilter(filter);

            // For an id lookup, idFilter.Filter must parse as an int, or int.Parse throws. An
            // unknown id yields null, which AddInvoice ignores, so the lists stay empty.
            if (idFilter.Identifier?.StartsWith("invoice", StringComparison.OrdinalIgnoreCase) == true)
            {
                var invoice = db.Invoices
                    .Include(x => x.Customer)
                    .ThenInclude(y => y.Intermediary)
                    .Include(x => x.InvoiceServices)
                    .Include(x => x.Parcels)
                    .SingleOrDefault(x => x.InvoiceId == int.Parse(idFilter.Filter));

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    AddInvoice(invoice);
                });

                return;
            }

            if (idFilter.Identifier?.StartsWith("credit", StringComparison.OrdinalIgnoreCase) == true)
            {
                var credit = db.Credits
                    .Include(x => x.Customer)
                    .ThenInclude(y => y.Intermediary)
                    .Include(x => x.Parcels)
                    .SingleOrDefault(x => x.CreditId == int.Parse(idFilter.Filter));

                Application.Current?.Dispatcher.Invoke(() => { AddCredit(credit); });

                return;
            }

            // Get all filterable properties of the Invoice and Credit model
            var invoiceProperties = typeof(Invoice)
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.CanRead && x.GetIndexParameters().Length == 0).ToList();
            var creditProperties = typeof(Credit)
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.CanRead && x.GetIndexParameters().Length == 0).ToList();

            // The count is for the Progress counter
            var count = db.Invoices.Count() + db.Credits.Count();
            var iteration = 0;

            // search properties in all invoices
            foreach (var invoice in db.Invoices)
            {
                // Every invoice gets its customer and intermediary loaded, whether or not it
                // matches.
                db.Entry(invoice).Reference(x => x.Customer).Query().Include(x => x.Intermediary).Load();

                foreach (var invoiceProperty in invoiceProperties)
                {
                    // With no filter, the first property passes and the invoice is added at once.
                    // With a filter, a property counts when its ToString contains the text,
                    // ignoring case; for example, "12" matches a value printing as "112". Null
                    // values never match.
                    if (!string.IsNullOrEmpty(filter))
                    {
                        var val = invoiceProperty.GetValue(invoice)?.ToString();
                        if (val == null || !val.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                    }

                    // Parcels with their services and the invoice services are loaded only for
                    // matches. The break below adds each invoice once, however many of its
                    // properties match.
                    db.Entry(invoice).Collection(x => x.Parcels).Query().Include(s => s.ParcelServices).Load();
                    db.Entry(invoice).Collection(x => x.InvoiceServices).Load();

                    Application.Current?.Dispatcher.Invoke(() => { AddInvoice(invoice); });

                    break;
                }

                iteration++;
                // Progress covers invoices and credits together. With 6 invoices and 4 credits it
                // reads 0.6 once all invoices are done.
                Application.Current?.Dispatcher.Invoke(() => { Progress = Math.Round((double)iteration / count, 2); });
            }

            // search properties in all credits
            foreach (var credit in db.Credits)
            {
                // Credits get the same customer and intermediary loading and the same matching as
                // invoices.
                db.Entry(credit).Reference(x => x.Customer).Query().Include(x => x.Intermediary).Load();

                foreach (var creditProperty in creditProperties)
                {
                    if (!string.IsNullOrEmpty(filter))
                    {
                        var val = creditProperty.GetValue(credit)?.ToString();
                        if (val == null || !val.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                    }

                    // Credit matches load only Parcels, without their services.
                    db.Entry(credit).Collection(x => x.Parcels).Load();

                    Application.Current?.Dispatcher.Invoke(() => { AddCredit(credit); });

                    break;
                }

                iteration++;
                Application.Current?.Dispatcher.Invoke(() => { Progress = Math.Round((double)iteration / count, 2); });
            }
        }

        /// <summary>
        /// Sorts an invoice into one list by state, and must run on the UI thread. Paid comes
        /// first, so a paid invoice goes to PaidInvoices even when printed. A printed unpaid one
        /// goes to UnpaidInvoices, and anything else goes to Invoices. Null is ignored.
        /// </summary>
        private void AddInvoice(Invoice invoice)
        {
            if (invoice == null) return;
            if (invoice.IsPaid)
                PaidInvoices.Add(invoice);
            else if (invoice.IsPrinted)
                UnpaidInvoices.Add(invoice);
            else
                Invoices.Add(invoice);
        }

        /// <summary>
        /// Printed credits go to DoneCredits and the others go to Credits. Null is ignored.
        /// </summary>
        private void AddCredit(Credit credit)
        {
            if (credit == null) return;
            if (credit.IsPrinted)
                DoneCredits.Add(credit);
            else
                Credits.Add(credit);
        }

        /// <summary>
        /// Builds a query over the parcels of every customer that has any. The query runs only when
        /// Count is called inside the dispatcher lambda; Invoke waits for that lambda, so the
        /// context is still open then.
        /// </summary>
        public void GetAllNotInvoicedParcels()
        {
            using var db = new ApplicationDbContext();

            var notInvoicedParcels = db.Customers
                .Include(x => x.NotInvoicedParcels)
                .Where(x => x.NotInvoicedParcels.Any())
                .SelectMany(x => x.NotInvoicedParcels);

            Application.Current?.Dispatcher.Invoke(() => { NotInvoicedParcelsCount = notInvoicedParcels.Count(); });
        }

        /// <summary>
        /// Creates one invoice per customer that has not-invoiced parcels, each holding all of that
        /// customer's such parcels. CreateInvoice sets no InvoiceNumber; PrintInvoices later
        /// numbers invoices whose number is 0. New invoices appear in Invoices as they are built.
        /// </summary>
        private void GenerateInvoices()
        {
            try
            {
                int iteration;
                int count;

                using var db = new ApplicationDbContext();

                var customers = db.Customers
                    .Include(x => x.NotInvoicedParcels)
                    .Where(x => x.NotInvoicedParcels.Any());

                // Counted before the loop to give Progress its denominator. Enumerating the loop
                // runs the query again.
                count = customers.Count();
                iteration = 0;

                foreach (var customer in customers)
                {
                    iteration++;
                    var invoice = CreateInvoice(db, customer);
                    db.Invoices.Add(invoice);

                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        Invoices.Add(invoice);
                        Progress = (double)iteration / count;
                    });

                    _logger.LogInformation(
                        "Invoice {InvoiceNumber} for customer {FirstName} {LastName} with gross sum {GrossSum} created.",
                        invoice.InvoiceNumber, customer.FirstName, customer.LastName, invoice.GrossSum);
                }

                // Every invoice, parcel move and copied surcharge and service row is stored here
                // at once. An exception before this point stores none of them.
                db.SaveChanges();

                SystemMessageHandler.AddMessage("Rechnungen erfolgreich erstellt.");
                // Refreshes NotInvoicedParcelsCount, which now leaves out the parcels just moved
                // onto invoices.
                GetAllNotInvoicedParcels();
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error generating invoices", e);
                SystemMessageHandler.AddMessage("Fehler beim Erstellen der Rechnungen.", true);
            }
        }

        /// <summary>
        /// Creates a credit for each invoice whose customer has an intermediary and that has no
        /// credit yet. The credit is addressed to the intermediary, puts the customer's own name
        /// after a line break, and gets a fixed clerk name. Everything is stored with one
        /// SaveChanges.
        /// </summary>
        private void GenerateCredits()
        {
            try
            {
                int iteration;
                int count;

                using var db = new ApplicationDbContext();

                var invoices = db.Customers
                    .Include(x => x.Invoices)
                    .ThenInclude(x => x.Parcels)
                    .ThenInclude(p => p.ParcelServices)
                    .Where(x => x.Intermediary != null)
                    .SelectMany(x => x.Invoices.Where(y => y.Credit == null));

                // This message also appears when every such invoice already has a credit, because
                // both cases leave the query empty.
                if (!invoices.Any())
                {
                    SystemMessageHandler.AddMessage("Keine Kunden mit Vermittlern vorhanden.");
                    return;
                }

                count = invoices.Count();
                iteration = 0;

                foreach (var invoice in invoices)
                {
                    iteration++;
                    // The intermediary is needed below for the credit's address fields, so the
                    // customer is loaded with it.
                    db.Entry(invoice).Reference(x => x.Customer).Query().Include(x => x.Intermediary).Load();

                    var credit = CreateCredit(invoice, db);
                    // CreateCredit stamps the current time; here it is replaced by the page's
                    // InvoiceDate.
                    credit.CreditDate = InvoiceDate;
                    // Linking the invoice to its credit is what keeps the next run from crediting
                    // the same invoice again, since the query only takes invoices whose Credit is
                    // null.
                    invoice.Credit = credit;
                    // The "<br />" survives template filling as a real line break, because Replace
                    // encodes each part separately and rejoins the parts with it.
                    credit.CustomerName = invoice.Customer.Intermediary.Name + "<br />" + invoice.Customer.Name;
                    credit.CustomerAddress = invoice.Customer.Intermediary.Address ?? "";
                    credit.CustomerZip = invoice.Customer.Intermediary.Zip ?? "";
                    credit.CustomerCity = invoice.Customer.Intermediary.City ?? "";
                    credit.CustomerNumber = $"{invoice.Customer.Intermediary.CustomerNumber}";
                    credit.CustomerUid = invoice.Customer.Intermediary.Uid ?? "";
                    credit.Clerk = "Mustermann";

                    db.Credits.Add(credit);

                    Application.Current?.Dispatcher.Invoke(() => { Credits.Add(credit); });

                    Application.Current?.Dispatcher.Invoke(() => { Progress = Math.Round((double)iteration / count, 2); });
                }

                db.SaveChanges();

                SystemMessageHandler.AddMessage("Gutschriften erfolgreich erstellt.");
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error generating credits", e);
                SystemMessageHandler.AddMessage("Fehler beim Erstellen der Gutschriften.", true);
            }
        }

        /// <summary>
        /// Reprices stored invoices with each customer's current prices and rebuilds the totals,
        /// then saves all of them with one SaveChanges. The stored Eco, Toll and Service surcharge
        /// sums, InvoiceServicesSum and the Vat rate are reused as they are. InvoiceDate becomes
        /// the current time.
        /// </summary>
        public static void RecalculateInvoice(IEnumerable<Invoice> invoices)
        {
            using var db = new ApplicationDbContext();
            var countries = db.Countries.ToList();

            foreach (var invoice in invoices)
            {
                // A null entry ends the method at once, before SaveChanges, so no invoice from
                // this call is stored.
                if (invoice == null) return;

                // Prices are read for each invoice because each customer can have its own price
                // lists.
                var prices = PricesViewModel.GetCustomerPrices(db, invoice.Customer);
                var servicePrices = PricesViewModel.GetCustomerServicePrices(
                    db, invoice.Customer, out var defaultServicePrices);
                var customServicePrices = PricesViewModel.GetCustomerCustomServicePrices(
                    db, invoice.Customer, out var defaultCustomServicePrices);

                // Attach makes the context track this instance, so the loads and state changes
                // below apply to it.
                db.Attach(invoice);

                db.Entry(invoice).Collection(x => x.Parcels).Query().Include(x => x.ParcelServices).Load();
                if (invoice.Surcharges == null)
                    db.Entry(invoice).Collection(x => x.Surcharges).Load();

                // recalculate invoice amounts
                foreach (var parcel in invoice.Parcels)
                {
                    // Goodwill parcels get 0 for IgAmount and ServicesAmount, but their custom
                    // services are still priced.
                    parcel.IgAmount = parcel.IsGoodWillParcel
                        ? 0
                        : Calculation.CalculateIgAmount(parcel.GlsAmount, parcel.Modification,
                            parcel.ParcelWeight, parcel.CountryCode, prices, null, countries, parcel.Services,
                            parcel.IsNewParcel);
                    parcel.ServicesAmount = parcel.IsGoodWillParcel
                        ? 0
                        : Calculation.CalculateServicesAmount(
                            parcel.Services, parcel.CountryCode, servicePrices, defaultServicePrices,
                            out _);

                    parcel.CustomServicesAmount = Calculation.CalculateCustomServicesAmount(
                        parcel.CustomServices, customServicePrices, defaultCustomServicePrices, out _);

                    // Parcels are marked Modified one by one, because the invoice's own state
                    // change does not cover them.
                    db.Entry(parcel).State = EntityState.Modified;
                }

                invoice.NetSum = Calculation.GetNetSum(invoice.Parcels);
                invoice.NetSumInclSurcharges = Calculation.CalculateNetSumInclSurcharges(
                    invoice.NetSum,
                    invoice.EcoSurchargeSum,
                    invoice.TollSurchargeSum,
                    invoice.ServiceSurchargeSum,
                    invoice.InvoiceServicesSum);

                // The KlimaProtect rate is looked up by exact name. A missing surcharge gives 0,
                // and two with that name make SingleOrDefault throw.
                invoice.ClimaProtectSurcharge = invoice.Surcharges
                    .SingleOrDefault(x => x.Name == "KlimaProtect")?.Amount ?? 0;

                invoice.ClimaProtectAmount = Calculation.CalculateClimaProtectAmount(
                    invoice.NetSumInclSurcharges,
                    invoice.ClimaProtectSurcharge);

                // Totals are chained by addition: for example, NetSumInclSurcharges 100 plus
                // ClimaProtectAmount 2 gives 102, and GrossSum is that plus VatAmount.
                invoice.NetSumInclClimaProtect = invoice.NetSumInclSurcharges + invoice.ClimaProtectAmount;
                invoice.VatAmount = Calculation.CalculateVatAmount(invoice.NetSumInclClimaProtect, invoice.Vat);

                invoice.GrossSum = invoice.NetSumInclClimaProtect + invoice.VatAmount;
                GetCountrySums(invoice);

                invoice.InvoiceDate = DateTime.Now;
                db.Entry(invoice).State = EntityState.Modified;
            }

            db.SaveChanges();
        }

        /// <summary>
        /// Builds an unsaved credit that mirrors the invoice's parcels, priced with intermediary
        /// prices. No surcharges or invoice services apply: all four surcharge inputs are 0, so
        /// NetSumInclSurcharges comes from NetSum alone. VAT uses the customer's Uid, as it does
        /// for the invoice.
        /// </summary>
        internal static Credit CreateCredit(Invoice invoice, ApplicationDbContext db)
        {
            var credit = new Credit();

            // This must come before the sums: it creates the credit parcels, and credit.Parcels is
            // read right after.
            AddCreditParcelsToCredit(invoice, db, credit);

            credit.CreditDate = DateTime.Now;
            credit.Customer = invoice.Customer;

            credit.NetSum = Calculation.GetNetSum(credit.Parcels);
            credit.NetSumInclSurcharges =
                Calculation.CalculateNetSumInclSurcharges(credit.NetSum, 0, 0, 0, 0);
            credit.Vat = Calculation.GetVat(credit.Customer.Uid);
            credit.VatAmount = Calculation.CalculateVatAmount(credit.NetSumInclSurcharges, credit.Vat);
            credit.GrossSum = credit.NetSumInclSurcharges + credit.VatAmount;

            GetCountrySums(credit);

            return credit;
        }

        /// <summary>
        /// Copies each invoice parcel into a new Parcel tied to the credit and adds it to the
        /// context, leaving the originals on the invoice. IgAmount is recalculated with
        /// intermediary prices, both services amounts are 0, and services are copied. This method
        /// never adds to credit.Parcels itself; it only sets Credit on each new parcel.
        /// </summary>
        internal static void AddCreditParcelsToCredit(Invoice invoice, ApplicationDbContext db, Credit credit)
        {
            var countries = db.Countries.ToList();
            // The customer is needed for the price lookups, so it is loaded when the caller did
            // not include it.
            if (invoice.Customer == null)
                db.Entry(invoice).Reference(x => x.Customer).Load();
            db.Entry(invoice).Collection(x => x.Parcels).Query().Include(s => s.ParcelServices).Load();

            var prices = PricesViewModel.GetCustomerPrices(db, invoice.Customer);

            var intermediaryPrices = PricesViewModel.GetCustomerIntermediaryPrices(db, invoice.Customer);

            foreach (var parcel in invoice.Parcels)
            {
                var creditParcel = new Parcel
                {
                    IgAmount = parcel.IsGoodWillParcel
                        ? 0
                        : Calculation.CalculateIgAmount(
                            parcel.GlsAmount, parcel.Modification, parcel.ParcelWeight,
                            parcel.CountryCode, prices, intermediaryPrices, countries, parcel.Services, parcel.IsNewParcel),
                    ServicesAmount = 0,
                    CustomServicesAmount = 0,
                    IsGoodWillParcel = parcel.IsGoodWillParcel,
                    IsReturnParcel = parcel.IsReturnParcel,
                    CustomServices = parcel.CustomServices,
                    AdditionalText = parcel.AdditionalText,
                    City = parcel.City,
                    CountryCode = parcel.CountryCode,
                    CustomerNumber = parcel.CustomerNumber,
                    Depot = parcel.Depot,
                    InvoiceDate = parcel.InvoiceDate,
                    InvoiceNumber = parcel.InvoiceNumber,
                    Name = parcel.Name,
                    ParcelNumber = parcel.ParcelNumber,
                    ParcelDate = parcel.ParcelDate,
                    ParcelType = parcel.ParcelType,
                    ParcelWeight = parcel.ParcelWeight,
                    ProductNumber = parcel.ProductNumber,
                    Street = parcel.Street,
                    Zip = parcel.Zip,
                    Credit = credit
                };

                var services = CreateCreditParcelServices(parcel, db, creditParcel);

                creditParcel.ParcelServices = new ObservableCollection<ParcelService>(services);

                db.Parcels.Add(creditParcel);
            }
        }

        /// <summary>
        /// Copies the name, GlsPrice and NewCode of each service into a new row pointing at the
        /// credit parcel, and adds that row to the context. Ids are not copied, so the original
        /// service rows are untouched.
        /// </summary>
        private static IEnumerable<ParcelService> CreateCreditParcelServices(Parcel parcel, ApplicationDbContext db,
            Parcel creditParcel)
        {
            var newServices = new List<ParcelService>();

            foreach (var parcelParcelService in parcel.ParcelServices)
            {
                var newService = new ParcelService
                {
                    GlsPrice = parcelParcelService.GlsPrice,
                    Name = parcelParcelService.Name,
                    NewCode = parcelParcelService.NewCode,
                    Parcel = creditParcel
                };

                newServices.Add(newService);
                db.ParcelServices.Add(newService);
            }

            return newServices;
        }

        private static void GetCountrySums(Invoice invoice)
        {
            var parcelsOfCountriesA = invoice.Parcels.Where(x => x.CountryCode switch
            {
                "AT" => true,
                "A" => true,
                _ => false,
            }).ToList();

            // An empty group's fields are not written here, so they keep whatever value they
            // already had.
            if (parcelsOfCountriesA.Any())
            {
                invoice.ParcelDateA = parcelsOfCountriesA.First().ParcelDate
                    .ToString("MMMM-yyyy", CultureInfo.CurrentCulture);
                invoice.ParcelCountA = parcelsOfCountriesA.Count;
                invoice.ParcelSumA = parcelsOfCountriesA.Sum(x => x.IgAmount + x.ServicesAmount);
            }

            var parcelsOfCountriesD = invoice.Parcels.Where(x => x.CountryCode switch
            {
                "DE" => true,
                "D" => true,
                _ => false,
            }).ToList();

            if (parcelsOfCountriesD.Any())
            {
                invoice.ParcelDateD = parcelsOfCountriesD.First().ParcelDate
                    .ToString("MMMM-yyyy", CultureInfo.CurrentCulture);
                invoice.ParcelCountD = parcelsOfCountriesD.Count;
                invoice.ParcelSumD = parcelsOfCountriesD.Sum(x => x.IgAmount + x.ServicesAmount);
            }

            var parcelsOfCountriesI = invoice.Parcels.Where(x =>
                x.CountryCode != "D" &&
                x.CountryCode != "A" &&
                x.CountryCode != "AT" &&
                x.CountryCode != "DE").ToList();

            if (parcelsOfCountriesI.Any())
            {
                invoice.ParcelDateI = parcelsOfCountriesI.First().ParcelDate
                    .ToString("MMMM-yyyy", CultureInfo.CurrentCulture);
                invoice.ParcelCountI = parcelsOfCountriesI.Count;
                invoice.ParcelSumI = parcelsOfCountriesI.Sum(x => x.IgAmount + x.ServicesAmount);
            }
        }

        /// <summary>
        /// Uses the same grouping as the invoice overload, and returns at once when the credit has
        /// no parcel collection.
        /// </summary>
        private static void GetCountrySums(Credit credit)
        {
            if (credit.Parcels == null) return;

            var parcelsOfCountriesA = credit.Parcels.Where(x => x.CountryCode switch
            {
                "AT" => true,
                "A" => true,
                _ => false,
            }).ToList();

            if (parcelsOfCountriesA.Any())
            {
                credit.ParcelDateA = parcelsOfCountriesA.First().ParcelDate
                    .ToString("MMMM-yyyy", CultureInfo.CurrentCulture);
                credit.ParcelCountA = parcelsOfCountriesA.Count;
                credit.ParcelSumA = parcelsOfCountriesA.Sum(x => x.IgAmount + x.ServicesAmount);
            }

            var parcelsOfCountriesD = credit.Parcels.Where(x => x.CountryCode switch
            {
                "DE" => true,
                "D" => true,
                _ => false,
            }).ToList();

            if (parcelsOfCountriesD.Any())
            {
                credit.ParcelDateD = parcelsOfCountriesD.First().ParcelDate
                    .ToString("MMMM-yyyy", CultureInfo.CurrentCulture);
                credit.ParcelCountD = parcelsOfCountriesD.Count;
                credit.ParcelSumD = parcelsOfCountriesD.Sum(x => x.IgAmount + x.ServicesAmount);
            }

            var parcelsOfCountriesI = credit.Parcels.Where(x =>
                x.CountryCode != "D" &&
                x.CountryCode != "A" &&
                x.CountryCode != "AT" &&
                x.CountryCode != "DE").ToList();

            if (parcelsOfCountriesI.Any())
            {
                credit.ParcelDateI = parcelsOfCountriesI.First().ParcelDate
                    .ToString("MMMM-yyyy", CultureInfo.CurrentCulture);
                credit.ParcelCountI = parcelsOfCountriesI.Count;
                credit.ParcelSumI = parcelsOfCountriesI.Sum(x => x.IgAmount + x.ServicesAmount);
            }
        }

        /// <summary>
        /// The order matters. The parcel step sets Parcels and NetSum, which GetSurcharges needs
        /// for the eco sum and the toll count. GetInvoiceServices then sets InvoiceServicesSum, and
        /// only then can NetSumInclSurcharges and everything built on it be computed.
        /// </summary>
        private Invoice CreateInvoice(ApplicationDbContext db, Customer customer)
        {
            var invoice = CreateInvoiceFromCustomerParcels(db, customer);
            GetSurcharges(db, customer, invoice);
            GetInvoiceServices(db, customer, invoice);

            invoice.NetSumInclSurcharges = Calculation.CalculateNetSumInclSurcharges(
                invoice.NetSum, invoice.EcoSurchargeSum, invoice.TollSurchargeSum,
                invoice.ServiceSurchargeSum, invoice.InvoiceServicesSum);

            invoice.ClimaProtectSurcharge = invoice.Surcharges
                .SingleOrDefault(x => x.Name == "KlimaProtect")?.Amount ?? 0;

            invoice.ClimaProtectAmount = Calculation.CalculateClimaProtectAmount(
                invoice.NetSumInclSurcharges,
                invoice.ClimaProtectSurcharge);

            invoice.NetSumInclClimaProtect = invoice.NetSumInclSurcharges + invoice.ClimaProtectAmount;

            // The VAT rate depends only on the customer's Uid, through Calculation.GetVat.
            invoice.Vat = Calculation.GetVat(customer.Uid);

            invoice.VatAmount = Calculation.CalculateVatAmount(invoice.NetSumInclClimaProtect, invoice.Vat);

            invoice.GrossSum = invoice.NetSumInclClimaProtect + invoice.VatAmount;

            GetCountrySums(invoice);

            invoice.InvoiceDate = InvoiceDate;
            invoice.Customer = customer;
            // Adding to customer.Invoices ties the invoice to the customer in the context. A
            // customer without a loaded list gets a new one first.
            customer.Invoices ??= new ObservableCollection<Invoice>();
            customer.Invoices.Add(invoice);

            return invoice;
        }

        /// <summary>
        /// Starts the invoice with a copy of the customer's name, address, number, Uid and clerk,
        /// so later edits to the customer do not change it. Then it moves every not-invoiced parcel
        /// onto the invoice with freshly computed amounts and totals NetSum.
        /// </summary>
        private static Invoice CreateInvoiceFromCustomerParcels(ApplicationDbContext db, Customer customer)
        {
            var prices = PricesViewModel.GetCustomerPrices(db, customer);
            var servicePrices = PricesViewModel.GetCustomerServicePrices(
                db, customer, out var defaultServicePrices);
            var customServicePrices = PricesViewModel.GetCustomerCustomServicePrices(
                db, customer, out var defaultCustomServicePrices);
            var countries = db.Countries.ToList();

            var newInvoice = new Invoice
            {
                CustomerName = customer.Name ?? "",
                CustomerAddress = customer.Address ?? "",
                CustomerZip = customer.Zip ?? "",
                CustomerCity = customer.City ?? "",
                CustomerNumber = $"{customer.CustomerNumber}",
                CustomerUid = customer.Uid ?? "",
                Clerk = customer.Clerk ?? ""
            };

            // Loaded into a list first, because the loop removes each parcel from
            // customer.NotInvoicedParcels and must not enumerate that collection while doing so.
            var parcels = db.Entry(customer)
                .Collection(x => x.NotInvoicedParcels)
                .Query().Include(x => x.ParcelServices).ToList();

            foreach (var parcel in parcels)
            {
                // Calculate parcel IgAmount and ServicesAmount
                parcel.IgAmount = parcel.IsGoodWillParcel ? 0 : Calculation.CalculateIgAmount(
                    parcel.GlsAmount, parcel.Modification,
                    parcel.ParcelWeight, parcel.CountryCode, prices, null, countries, parcel.Services,
                    parcel.IsNewParcel);

                parcel.ServicesAmount = parcel.IsGoodWillParcel ? 0 : Calculation.CalculateServicesAmount(
                    parcel.Services, parcel.CountryCode, servicePrices, defaultServicePrices,
                    out _);

                parcel.CustomServicesAmount = Calculation.CalculateCustomServicesAmount(
                    parcel.CustomServices, customServicePrices, defaultCustomServicePrices, out _);

                newInvoice.Parcels ??= new ObservableCollection<Parcel>();
                newInvoice.Parcels.Add(parcel);

                // Taking the parcel out of NotInvoicedParcels after adding it to the invoice is
                // what stops the next GenerateInvoices from billing it again.
                customer.NotInvoicedParcels.Remove(parcel);
            }

            newInvoice.NetSum = Calculation.GetNetSum(newInvoice.Parcels);

            return newInvoice;
        }

        /// <summary>
        /// Copies the customer's surcharges onto the invoice as new rows, or the defaults when the
        /// customer has none, so later rate changes leave this invoice alone. Eco, Toll and Service
        /// are then picked by exact name. A missing name counts as 0, and a duplicate name makes
        /// SingleOrDefault throw.
        /// </summary>
        private static void GetSurcharges(ApplicationDbContext db, Customer customer, Invoice invoice)
        {
            var customerSurcharges = db.Entry(customer).Collection(x => x.Surcharges).Query().ToList();

            if (!customerSurcharges.Any())
                customerSurcharges = db.GetDefaultSurchages().ToList();

            foreach (var surcharge in customerSurcharges)
            {
                var newSurcharge = new Surcharge
                {
                    Name = surcharge.Name,
                    Amount = surcharge.Amount,
                    Invoice = invoice
                };

                invoice.Surcharges ??= new ObservableCollection<Surcharge>();
                invoice.Surcharges.Add(newSurcharge);
                db.Surcharges.Add(newSurcharge);
            }

            var ecoSurchargeAmount = invoice.Surcharges.SingleOrDefault(x => x.Name == "Eco")?.Amount ?? 0;
            invoice.EcoSurchargeSum =
                Calculation.CalculateEcoSurchargeSum(invoice.NetSum, ecoSurchargeAmount);

            var tollSurchargeAmount = invoice.Surcharges.SingleOrDefault(x => x.Name == "Toll")?.Amount ?? 0;
            invoice.TollSurchargeAmount = tollSurchargeAmount;
            // Toll is computed from the parcel count and the rate, not from NetSum. The rate
            // itself is also kept in TollSurchargeAmount.
            invoice.TollSurchargeSum =
                Calculation.CalculateTollSurchargeSum(invoice.Parcels.Count, tollSurchargeAmount);

            var serviceSurchargeAmount = invoice.Surcharges.SingleOrDefault(x => x.Name == "Service")?.Amount ?? 0;

            invoice.ServiceSurchargeSum = Calculation.CalculateServiceSurchargeSum(serviceSurchargeAmount);
        }

        /// <summary>
        /// Copies the customer's invoice services, code and price, onto the invoice as new rows and
        /// totals them with CalculateInvoiceServicesSum.
        /// </summary>
        private static void GetInvoiceServices(ApplicationDbContext db, Customer customer, Invoice invoice)
        {
            var customerInvoiceServices = db.Entry(customer).Collection(x => x.InvoiceServices).Query().ToList();

            foreach (var invoiceService in customerInvoiceServices)
            {
                var newInvoiceService = new InvoiceService
                {
                    Code = invoiceService.Code,
                    Price = invoiceService.Price,
                    Invoice = invoice
                };

                invoice.InvoiceServices ??= new ObservableCollection<InvoiceService>();
                invoice.InvoiceServices.Add(newInvoiceService);
                db.InvoiceServices.Add(newInvoiceService);
            }

            invoice.InvoiceServicesSum =
                Calculation.CalculateInvoiceServicesSum(invoice.InvoiceServices);
        }

        /// <summary>
        /// Numbers unprinted invoices, marks them printed and writes one PDF for each. It then
        /// stores the flags and the advanced tenant counter with a single SaveChanges and opens the
        /// output folder. Example: with LastInvoiceNumber 100, three unprinted invoices numbered 0
        /// get 101, 102 and 103, and the counter is saved as 103. Invoices already printed are
        /// printed again under their own number, with no other change.
        /// </summary>
        private void PrintInvoices(IEnumerable<Invoice> invoices)
        {
            int currentInvoiceNumber;
            if (!invoices.Any()) return;

            var count = (double)invoices.Count();
            var issuedNumbers = 0;
            var progressIteration = 0;
            var failed = 0;
            var template = File.ReadAllText(ApplicationSettings.InvoiceTemplatePath);

            using var db = new ApplicationDbContext();

            var tenant = db.GetTenant(BaseSettings.TenantName);
            // Numbers are computed as initial + issuedNumbers rather than by raising the tenant
            // field, so the tenant value is written only once, after the loop.
            var initialCurrentInvoiceNumber = tenant.LastInvoiceNumber;
            currentInvoiceNumber = initialCurrentInvoiceNumber;

            foreach (var invoice in invoices)
            {
                try
                {
                    progressIteration++;
                    if (!invoice.IsPrinted)
                    {
                        if (invoice.InvoiceNumber == 0)
                        {
                            issuedNumbers++;

                            currentInvoiceNumber = initialCurrentInvoiceNumber + issuedNumbers;

                            // SingleOrDefault throws when more than one stored invoice has this
                            // number. That exception is caught for this invoice below.
                            var existingInvoice =
                                db.Invoices.SingleOrDefault(x => x.InvoiceNumber == currentInvoiceNumber);
                            if (existingInvoice != null)
                            {
                                var maxInvoiceNumber = db.Invoices.Max(x => x.InvoiceNumber);
                                SystemMessageHandler.AddMessage(
                                    $"Rechnungsnummer {currentInvoiceNumber} bereits in Rechnung {existingInvoice.InvoiceInfo} vergeben.\n" +
                                    $"Höchste vergebene Nummer: {maxInvoiceNumber}", true);
                                // Returning here skips SaveChanges, the counter update and the
                                // folder opening. Numbers given earlier in this run stay only in
                                // memory, while PDFs already written stay on disk.
                                return;
                            }

                            invoice.InvoiceNumber = currentInvoiceNumber;
                        }

                        // This also runs for an unprinted invoice that already had a number. In
                        // that case it shows the last number issued in this run, or the starting
                        // counter.
                        Application.Current?.Dispatcher.Invoke(() => { HighestInvoiceNumber = currentInvoiceNumber; });

                        invoice.IsPrinted = true;

                        // Attached after the flag change; setting Modified makes the save write
                        // both the number and IsPrinted.
                        db.Attach(invoice);
                        db.Entry(invoice).State = EntityState.Modified;

                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Invoices.Remove(invoice);
                            UnpaidInvoices.Add(invoice);
                        });
                    }

                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        Progress = Math.Round(progressIteration / count, 2);
                    });

                    // Parcels print ordered by date, then by parcel number. The file name comes
                    // from the formatted number and the customer's NameForFile, so printing again
                    // replaces the earlier PDF.
                    Print(invoice, invoice.Vat,
                        invoice.Parcels.OrderBy(x => x.ParcelDate).ThenBy(x => x.ParcelNumber),
                        template, $"Rechnung - {invoice.InvoiceNumberFormatted} - {invoice.Customer.NameForFile}.pdf");
                }
                catch (Exception e)
                {
                    _logger.LogCritical(e,
                        "Error genarting credit {InvoiceNumber} for customer {CustomerName} with gross sum {GrossSum}.",
                        invoice.InvoiceNumberFormatted, invoice.Customer.Name, invoice.GrossSum);
                    failed++;
                    // An invoice marked printed in this run goes back to the open list. It keeps
                    // its number, so the next run prints it again under that number.
                    if (db.Entry(invoice).State == EntityState.Modified)
                    {
                        invoice.IsPrinted = false;
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            UnpaidInvoices.Remove(invoice);
                            Invoices.Add(invoice);
                        });
                    }
                    SystemMessageHandler.AddMessage(
                        $"Fehler beim Drucken der Rechnung {invoice.InvoiceNumberFormatted}", true);
                }
            }

            // Written even when some invoices failed. The counter becomes the last number issued,
            // or stays unchanged if none was issued.
            tenant.LastInvoiceNumber = currentInvoiceNumber;
            db.SaveChanges();
            SystemMessageHandler.AddMessage($"{count - failed} Rechnungen gedruckt");
            // Opens the output folder in Explorer so the new files can be seen.
            var p = new Process
            {
                StartInfo =
                {
                    FileName = "explorer.exe",
                    UseShellExecute = true,
                    Arguments = ApplicationSettings.InvoiceGenerationPath
                }
            };
            p.Start();
        }

        /// <summary>
        /// Writes all given invoices to one Rechnungen.csv in the output folder, with a header row
        /// that FileHelpers builds from CsvExportItem. The rows end up sorted by the formatted
        /// number as text, because that is the last ordering applied.
        /// </summary>
        private void ExportInvoicesAsCsv(List<Invoice> invoices)
        {
            try
            {
                if (!invoices.Any()) return;
                var count = invoices.Count;

                var exportItems = GetExportItems(invoices.OrderBy(x => x.InvoiceNumber));

                var engine = new FileHelperEngine<CsvExportItem>();
                engine.HeaderText = engine.GetFileHeader();

                engine.WriteFile($"{ApplicationSettings.InvoiceGenerationPath}\\Rechnungen.csv",
                    exportItems.OrderBy(x => x.belegnr));

                SystemMessageHandler.AddMessage($"{count} Rechnungen exportiert");
                var p = new Process
                {
                    StartInfo =
                    {
                        FileName = "explorer.exe",
                        UseShellExecute = true,
                        Arguments = ApplicationSettings.InvoiceGenerationPath
                    }
                };
                p.Start();
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error exporting invoices", e);
                SystemMessageHandler.AddMessage("Fehler beim Exportieren der Rechnungen", true);
            }
        }

        private void ExportParcelsCsv(List<Invoice> invoices)
        {
            try
            {
                if (!invoices.Any()) return;
                // The message counts parcels across all invoices, while the loop writes one CSV
                // per invoice, named after its formatted number.
                var count = invoices.Sum(x => x.Parcels.Count);

                foreach (var invoice in invoices.OrderBy(x => x.InvoiceNumber))
                {
                    var exportItems = GetExportParcelItems(invoice);

                    var engine = new FileHelperEngine<CsvExportParcelItem>();
                    engine.HeaderText = engine.GetFileHeader();

                    engine.WriteFile(
                        $"{ApplicationSettings.InvoiceGenerationPath}\\Rechnung {invoice.InvoiceNumberFormatted} - Pakete.csv",
                        exportItems.OrderBy(x => x.ParcelNumber));
                }

                SystemMessageHandler.AddMessage($"{count} Pakete für Rechnungen {invoices.Count} exportiert");
                var p = new Process
                {
                    StartInfo =
                    {
                        FileName = "explorer.exe",
                        UseShellExecute = true,
                        Arguments = ApplicationSettings.InvoiceGenerationPath
                    }
                };
                p.Start();
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error exporting invoices", e);
                SystemMessageHandler.AddMessage("Fehler beim Exportieren der Rechnungen", true);
            }
        }

        /// <summary>
        /// One row per parcel of the invoice; IsNewParcel is written as 1 or 0.
        /// </summary>
        private static IEnumerable<CsvExportParcelItem> GetExportParcelItems(Invoice invoice)
        {
            var exportItems = new List<CsvExportParcelItem>();

            foreach (var parcel in invoice.Parcels)
            {
                var item = new CsvExportParcelItem
                {
                    IsNewParcel = parcel.IsNewParcel ? 1 : 0,
                    ParcelNumber = parcel.ParcelNumber,
                    ParcelDate = parcel.ParcelDate,
                    AdditionalText = parcel.AdditionalText,
                    Services = parcel.Services,
                    Zip = parcel.Zip,
                    ParcelWeight = parcel.ParcelWeight,
                    Sum = parcel.Sum
                };

                exportItems.Add(item);
            }

            return exportItems;
        }

        /// <summary>
        /// Writes the credits to one Gutschriften.csv, the same way ExportInvoicesAsCsv writes
        /// invoices, sorted by the formatted credit number as text.
        /// </summary>
        private void ExportCreditsAsCsv(List<Credit> credits)
        {
            try
            {
                if (!credits.Any()) return;
                var count = credits.Count;

                var exportItems = GetExportItems(credits.OrderBy(x => x.CreditNumber));

                var engine = new FileHelperEngine<CsvExportItem>();
                engine.HeaderText = engine.GetFileHeader();

                engine.WriteFile($"{ApplicationSettings.InvoiceGenerationPath}\\Gutschriften.csv",
                    exportItems.OrderBy(x => x.belegnr));

                SystemMessageHandler.AddMessage($"{count} Gutschriften exportiert");
                var p = new Process
                {
                    StartInfo =
                    {
                        FileName = "explorer.exe",
                        UseShellExecute = true,
                        Arguments = ApplicationSettings.InvoiceGenerationPath
                    }
                };
                p.Start();
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error exporting credits", e);
                SystemMessageHandler.AddMessage("Fehler beim Exportieren der Gutschriften", true);
            }
        }

        /// <summary>
        /// Maps each invoice to one booking row. The two account fields and the tax code switch on
        /// whether VatAmount is above 0. prozent is the rate times 100 without decimals, so a Vat
        /// of 0.2 gives "20". Select is lazy, so the rows are built while the engine writes them.
        /// </summary>
        private static IEnumerable<CsvExportItem> GetExportItems(IEnumerable<Invoice> invoices)
        {
            var exportItems = invoices.Select(invoice => new CsvExportItem
            {
                belegdatum = invoice.InvoiceDate,
                belegnr = invoice.InvoiceNumberFormatted,
                betrag = invoice.GrossSum,
                buchcode = "1",
                buchsymbol = "AR",
                gkonto = invoice.VatAmount > 0 ? 4100 : 4120,
                konto = invoice.VatAmount > 0 ? 200000 : 200004,
                prozent = (invoice.Vat * 100).ToString("F0"),
                satzart = 0,
                steuer = invoice.VatAmount,
                steuercode = invoice.VatAmount > 0 ? 1 : 77,
                text = invoice.CustomerName
            });

            return exportItems;
        }

        /// <summary>
        /// The same mapping for credits; only the konto values differ, and date, number and name
        /// come from the credit.
        /// </summary>
        private static IEnumerable<CsvExportItem> GetExportItems(IEnumerable<Credit> credits)
        {
            var exportItems = credits.Select(credit => new CsvExportItem
            {
                belegdatum = credit.CreditDate,
                belegnr = credit.CreditNumberFormatted,
                betrag = credit.GrossSum,
                buchcode = "1",
                buchsymbol = "AR",
                gkonto = credit.VatAmount > 0 ? 4100 : 4120,
                konto = credit.VatAmount > 0 ? 200001 : 200005,
                prozent = (credit.Vat * 100).ToString("F0"),
                satzart = 0,
                steuer = credit.VatAmount,
                steuercode = credit.VatAmount > 0 ? 1 : 77,
                text = credit.CustomerName
            });

            return exportItems;
        }

        /// <summary>
        /// Numbers and prints credits counting from LastCreditNumber, as PrintInvoices does for
        /// invoices. Every credit passed in is printed, even one already printed. The PDF is
        /// written before IsPrinted is set and the credit attached, so a credit whose PDF fails is
        /// not attached and its flag is not saved.
        /// </summary>
        private void PrintCredits(IEnumerable<Credit> credits)
        {
            try
            {
                int currentCreditNumber;
                if (!credits.Any()) return;

                var count = credits.Count();
                var iteration = 0;
                var issuedNumbers = 0;
                var failed = 0;
                var template = File.ReadAllText(ApplicationSettings.InvoiceTemplatePath);

                using var db = new ApplicationDbContext();

                var tenant = db.GetTenant(BaseSettings.TenantName);
                var initialCurrentCreditNumber = tenant.LastCreditNumber;
                currentCreditNumber = initialCurrentCreditNumber;

                foreach (var credit in credits)
                {
                    try
                    {
                        iteration++;
                        if (credit.CreditNumber == 0)
                        {
                            issuedNumbers++;

                            currentCreditNumber = initialCurrentCreditNumber + issuedNumbers;

                            var existingCredit =
                                db.Credits.SingleOrDefault(x => x.CreditNumber == currentCreditNumber);
                            if (existingCredit != null)
                            {
                                var maxCreditNumber = db.Credits.Max(x => x.CreditNumber);
                                SystemMessageHandler.AddMessage(
                                    $"Gutschriftnummer {currentCreditNumber} bereits in Gutschrift {existingCredit.CreditInfo} vergeben.\n" +
                                    $"Höchste vergebene Nummer: {maxCreditNumber}", true);
                                // Returns before SaveChanges, so neither the flags nor the counter
                                // from this run are stored.
                                return;
                            }

                            credit.CreditNumber = currentCreditNumber;
                        }

                        var progress = Math.Round(iteration / (double)count, 2);
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Progress = progress;
                            HighestCreditNumber = currentCreditNumber;
                        });

                        Print(credit, credit.Vat,
                            credit.Parcels.OrderBy(x => x.ParcelDate).ThenBy(x => x.ParcelNumber),
                            template, $"Gutschrift - {credit.CreditNumberFormatted} - {credit.Customer.NameForFile}.pdf");

                        credit.IsPrinted = true;

                        db.Attach(credit);
                        db.Entry(credit).State = EntityState.Modified;

                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Credits.Remove(credit);
                            DoneCredits.Add(credit);
                        });
                    }
                    catch (Exception e)
                    {
                        _logger.LogCritical(e,
                            "Error printing credit {CreditNumber} for customer {CustomerName} with gross sum {GrossSum}.",
                            credit.CreditNumberFormatted, credit.Customer.Name, credit.GrossSum);
                        failed++;
                        SystemMessageHandler.AddMessage(
                            $"Fehler beim Drucken der Gutschrift {credit.CreditNumberFormatted}", true);
                    }
                }

                // The counter becomes the last number issued in this run, or stays unchanged if no
                // credit needed a number.
                tenant.LastCreditNumber = currentCreditNumber;

                db.SaveChanges();
                SystemMessageHandler.AddMessage($"{count - failed} Gutschriften gedruckt");
                var p = new Process
                {
                    StartInfo =
                    {
                        FileName = "explorer.exe",
                        UseShellExecute = true,
                        Arguments = ApplicationSettings.InvoiceGenerationPath
                    }
                };
                p.Start();
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error printing credits", e);
                SystemMessageHandler.AddMessage("Fehler beim Drucken der Gutschriften", true);
            }
        }

        /// <summary>
        /// Fills the template for one invoice or credit and converts the HTML to PDF bytes, using
        /// the file name as the document title. It writes the bytes to the output folder, creating
        /// the folder first when it is missing. An existing file with the same name is replaced.
        /// </summary>
        private static void Print(object objToPrint, decimal vat, IEnumerable<Parcel> parcels, string templateHtml,
            string fileName, bool isReminder = false)
        {
            var invoiceHtml = GetInvoiceHtmlFromTemplate(templateHtml, objToPrint, vat, parcels, isReminder);
            var bytes = PdfConvert(invoiceHtml, fileName);

            var path = Path.Combine(ApplicationSettings.InvoiceGenerationPath, fileName);
            if (!Directory.Exists(ApplicationSettings.InvoiceGenerationPath))
                Directory.CreateDirectory(ApplicationSettings.InvoiceGenerationPath);
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Flips the sign of the listed amounts and toggles IsCanceled, so cancelling the same
        /// invoice twice restores it: a GrossSum of 120 becomes -120, then 120 again.
        /// ClimaProtectAmount, NetSumInclClimaProtect and InvoiceServicesSum are not among the
        /// negated fields.
        /// </summary>
        private void CancelInvoices(IEnumerable<Invoice> invoices)
        {
            try
            {
                using var db = new ApplicationDbContext();

                foreach (var invoice in invoices)
                {
                    // Attached before the edits, so EF Core's change tracking sees each changed
                    // property at SaveChanges without the state being set by hand.
                    db.Attach(invoice);
                    invoice.NetSum *= -1;
                    invoice.NetSumInclSurcharges *= -1;
                    invoice.ParcelSumA *= -1;
                    invoice.ParcelSumD *= -1;
                    invoice.ParcelSumI *= -1;
                    invoice.VatAmount *= -1;
                    invoice.GrossSum *= -1;
                    invoice.EcoSurchargeSum *= -1;
                    invoice.TollSurchargeSum *= -1;
                    invoice.ServiceSurchargeSum *= -1;
                    invoice.IsCanceled = !invoice.IsCanceled;
                }

                db.SaveChanges();
                SystemMessageHandler.AddMessage($"{invoices.Count()} Rechnungen storniert");
            }
            catch (Exception e)
            {
                _logger.LogCritical("Error cancelling invoices", e);
                SystemMessageHandler.AddMessage("Fehler beim Stornieren der Rechnungen", true);
            }
        }

        /// <summary>
        /// Prints a reminder PDF for each invoice. The numbers and flags are not changed, and
        /// nothing is saved. A failure on one invoice is logged, shown and skipped.
        /// </summary>
        private void PrintReminder(IEnumerable<Invoice> invoices)
        {
            if (!invoices.Any()) return;
            var count = (double)invoices.Count();
            var iteration = 0;
            var failed = 0;
            // The template is read once for the whole run.
            var template = File.ReadAllText(ApplicationSettings.InvoiceTemplatePath);

            foreach (var invoice in invoices)
            {
                try
                {
                    iteration++;
                    // Passing true makes GetInvoiceHtmlFromTemplate reword the document. The file
                    // name starts with Zahlungserinnerung, so the invoice's own PDF is not
                    // replaced.
                    Print(invoice, invoice.Vat,
                        invoice.Parcels.OrderBy(x => x.ParcelDate).ThenBy(x => x.ParcelNumber),
                        template,
                        $"Zahlungserinnerung - {invoice.InvoiceNumberFormatted} - {invoice.Customer.NameForFile}.pdf",
                        true);

                    var progress = Math.Round(iteration / count, 2);
                    Application.Current?.Dispatcher.Invoke(() => { Progress = progress; });

                    _logger.LogInformation("Reminder {InvoiceNumber} for customer {CustomerName} with gross sum {GrossSum} exported.",
                        invoice.InvoiceNumberFormatted, invoice.Customer.Name, invoice.GrossSum);
                }
                catch (Exception e)
                {
                    _logger.LogCritical(e,
                        "Error genarting reminder {InvoiceNumber} for customer {CustomerName} with gross sum {GrossSum}.",
                        invoice.InvoiceNumberFormatted, invoice.Customer.Name, invoice.GrossSum);
                    failed++;
                    SystemMessageHandler.AddMessage(
                        $"Fehler beim Drucken der Zahlungserinnerung {invoice.InvoiceNumberFormatted}", true);
                }
            }

            SystemMessageHandler.AddMessage($"{count - failed} Zahlungserinnerung(en) gedruckt");
            var p = new Process
            {
                StartInfo =
                {
                    FileName = "explorer.exe",
                    UseShellExecute = true,
                    Arguments = ApplicationSettings.InvoiceGenerationPath
                }
            };
            p.Start();
        }

        /// <summary>
        /// Builds the final HTML in a fixed order. It collects placeholder values for the document
        /// and each parcel, cuts out the DetailTemplate row as the per-parcel pattern, fills one
        /// copy per parcel, and puts those copies in place of the pattern. Then it fills the
        /// document values everywhere, so a ##Invoice...## placeholder left in a parcel row gets
        /// the document's value. Rows that are empty or do not apply are removed last.
        /// </summary>
        internal static string GetInvoiceHtmlFromTemplate(string templateHtml, object invoice,
            decimal vat, IEnumerable<Parcel> parcels, bool isReminder)
        {
            var replacementValueDictionary = new Dictionary<string, string>();
            GetReplacementValues(replacementValueDictionary, invoice);

            var parcelReplacementDictionaries = new List<Dictionary<string, string>>();
            foreach (var p in parcels)
            {
                var dictionary = new Dictionary<string, string>();
                GetReplacementValues(dictionary, p);
                parcelReplacementDictionaries.Add(dictionary);
            }

            // This must be read before ReplaceParcelTemplateInInvoiceTemplateHtml runs, because
            // that call removes the pattern row from the template.
            var parcelTemplateHtml = GetParcelTemplateHtml(templateHtml);

            var parcelsHtml = GetParcelsHtml(
                parcelReplacementDictionaries, parcelTemplateHtml);

            templateHtml = ReplaceParcelTemplateInInvoiceTemplateHtml(templateHtml, parcelsHtml);

            foreach (var kvp in replacementValueDictionary)
            {
                templateHtml = Replace(templateHtml, kvp);
            }

            templateHtml = RemoveEmptyCountrySums(templateHtml);
            templateHtml = RemoveEmptyInvoiceServicesAndSurcharges(templateHtml);

            // Credits have no KlimaProtect part, so those rows are removed only for credits.
            if (invoice is Credit)
                templateHtml = RemoveEmptyClimaProtect(templateHtml);

            // The reverse-charge row stays only when the VAT rate is exactly 0.
            if (vat != 0)
                templateHtml = RemoveReverseCharge(templateHtml);

            // Runs last, so it also rewords any "Rechnung" that came in through filled-in values.
            if (isReminder)
                templateHtml = ReplaceReminderValues(templateHtml);

            return templateHtml;
        }

        /// <summary>
        /// Matches whole words only: "Rechnung" on its own is reworded, while "Rechnungen" or
        /// "Rechnungsnummer" stay as they are.
        /// </summary>
        private static string ReplaceReminderValues(string templateHtml)
        {
            // replace "Rechnung" by "Zahlungserinnerung zu Rechnung"
            return Regex.Replace(templateHtml, @"\bRechnung\b", "Zahlungserinnerung zu Rechnung");
        }

        /// <summary>
        /// Wraps the filled parcel rows in a &lt;parcelsToInsert&gt; element, each row on its own
        /// line, in the order of the parcels given to Print. With no parcels, the result is just
        /// the empty element.
        /// </summary>
        private static string GetParcelsHtml(List<Dictionary<string, string>> parcelReplacementDictionaries, string parcelTemplateHtml)
        {
            var parcelsHtml = "<parcelsToInsert>";
            foreach (var parcelReplacementDictionary in parcelReplacementDictionaries)
            {
                var parcelHtml = parcelTemplateHtml;
                foreach (var kvp in parcelReplacementDictionary)
                {
                    parcelHtml = Replace(parcelHtml, kvp);
                }

                parcelsHtml = parcelsHtml + Environment.NewLine + parcelHtml;
            }

            parcelsHtml = parcelsHtml + Environment.NewLine + "</parcelsToInsert>";
            return parcelsHtml;
        }

        /// <summary>
        /// Replaces every ##Key## in the HTML with the HTML-encoded value, but keeps "&lt;br /&gt;"
        /// as markup. The value is split on it, empty parts are dropped, and each part is encoded
        /// before the parts are rejoined. Example: "A &amp; B&lt;br /&gt;&lt;br /&gt;C" becomes "A
        /// &amp;amp; B&lt;br /&gt;C".
        /// </summary>
        private static string Replace(string html, KeyValuePair<string, string> kvp)
        {
            const string lineBreak = "<br />";
            var key = "##" + kvp.Key + "##";
            var value = "";
            if (kvp.Value.Contains(lineBreak))
            {
                var split = kvp.Value.Split(lineBreak, StringSplitOptions.RemoveEmptyEntries);
                foreach (var s in split)
                {
                    value = value + System.Web.HttpUtility.HtmlEncode(s) + lineBreak;
                }

                // Cuts off only the final "<br />", which the loop adds after every part.
                if (value.EndsWith(lineBreak)) value = value.Substring(0, value.LastIndexOf(lineBreak));
            }
            else
                value = System.Web.HttpUtility.HtmlEncode(kvp.Value);

            return html.Replace(key, value);
        }

        internal static string RemoveEmptyCountrySums(string invoiceTemplateHtml)
        {
            var replacementValues = new[] { "A", "D", "I" };

            foreach (var s in replacementValues)
            {
                var startsWith = "<tr class=\"item\" id=\"CountrySum" + s;
                var countrySumLine = invoiceTemplateHtml
                    .GetRowFromHtmlTable(startsWith, "</tr>");
                if (countrySumLine.Contains("<td>0</td>"))
                    invoiceTemplateHtml = invoiceTemplateHtml.Replace(countrySumLine, "");
            }

            return invoiceTemplateHtml;
        }

        /// <summary>
        /// Removes surcharge and invoice-service rows whose text contains "€ 0,00". The match
        /// depends on the current culture formatting a zero currency amount exactly that way in
        /// GetFormattedValue; under any other format these rows stay.
        /// </summary>
        internal static string RemoveEmptyInvoiceServicesAndSurcharges(string invoiceTemplateHtml)
        {
            var replacementValues = new[]
            {
                "<tr class=\"item\" id=\"EcoSurcharge",
                "<tr class=\"item\" id=\"TollSurcharge",
                "<tr class=\"item\" id=\"ServiceSurcharge",
                "<tr class=\"item\" id=\"InvoiceServices"
            };

            foreach (var s in replacementValues)
            {
                var row = invoiceTemplateHtml
                    .GetRowFromHtmlTable(s, "</tr>");
                if (row.Contains("€ 0,00"))
                    invoiceTemplateHtml = invoiceTemplateHtml.Replace(row, "");
            }

            return invoiceTemplateHtml;
        }

        /// <summary>
        /// Removes both rows without checking their content, the NetSumInclSurcharges total
        /// included.
        /// </summary>
        internal static string RemoveEmptyClimaProtect(string invoiceTemplateHtml)
        {
            var replacementValues = new[]
            {
                "<tr class=\"item\" id=\"ClimaProtectAmount",
                "<tr class=\"item total\" id=\"NetSumInclSurcharges\">"
            };

            foreach (var s in replacementValues)
            {
                var row = invoiceTemplateHtml
                    .GetRowFromHtmlTable(s, "</tr>");
                invoiceTemplateHtml = invoiceTemplateHtml.Replace(row, "");
            }

            return invoiceTemplateHtml;
        }

        /// <summary>
        /// Removes the row whose id starts with reversecharge; it is called only when VAT is not 0.
        /// </summary>
        internal static string RemoveReverseCharge(string invoiceTemplateHtml)
        {
            var startsWith = "<tr id=\"reversecharge";
            var reverseChargeLine = invoiceTemplateHtml
                .GetRowFromHtmlTable(startsWith, "</tr>");
            invoiceTemplateHtml = invoiceTemplateHtml.Replace(reverseChargeLine, "");

            return invoiceTemplateHtml;
        }

        /// <summary>
        /// Puts the generated parcel block where the pattern row was, so the parcels appear in the
        /// template's own table position.
        /// </summary>
        internal static string ReplaceParcelTemplateInInvoiceTemplateHtml(string template, string parcelsHtml)
        {
            var startsWith = "<tr class=\"item\" id=\"DetailTemplate";
            var parcelTemplateLine = template
                .GetRowFromHtmlTable(startsWith, "</tr>");
            template = template.Replace(parcelTemplateLine, parcelsHtml);

            return template;
        }

        /// <summary>
        /// Returns the pattern row with its placeholders; GetParcelsHtml fills one copy of it per
        /// parcel.
        /// </summary>
        private static string GetParcelTemplateHtml(string template)
        {
            var startsWith = "<tr class=\"item\" id=\"DetailTemplate";
            var parcelTemplateLine = template
                .GetRowFromHtmlTable(startsWith, "</tr>");
            return parcelTemplateLine;
        }

        /// <summary>
        /// Adds one string per readable, non-indexed property and walks into nested objects. Value
        /// types and IComparable types such as string become entries, and anything else is followed
        /// with a longer path. Example: an invoice gives Invoice.GrossSum, and its customer gives
        /// Invoice.Customer.Name. Null objects add nothing, and a key produced twice keeps its last
        /// value.
        /// </summary>
        public static void GetReplacementValues(
            Dictionary<string, string> replacementValueDictionary, object obj, string objName = "")
        {
            if (replacementValueDictionary == null) return;
            if (obj == null) return;

            var type = obj.GetType();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.CanRead && x.GetIndexParameters().Length == 0);

            foreach (var prop in props)
            {
                var val = prop.GetValue(obj, null);

                if (typeof(IComparable).IsAssignableFrom(prop.PropertyType) || prop.PropertyType.IsPrimitive ||
                    prop.PropertyType.IsValueType)

                {
                    var key = objName + (objName == "" ? "" : ".") + prop.ReflectedType?.Name + "." + prop.Name;
                    // "Credit" becomes "Invoice" anywhere in a key: Credit.CreditNumber becomes
                    // Invoice.InvoiceNumber. This lets one template serve both invoices and
                    // credits.
                    key = key.Replace("Credit", "Invoice"); // always select "Invoice" in template html
                    // obj as Parcel passes the parcel only when this property belongs to a parcel,
                    // which GetFormattedValue needs for its R and K marks.
                    replacementValueDictionary[key] = GetFormattedValue(key, val, obj as Parcel);
                }
                else
                    GetReplacementValues(replacementValueDictionary, val, objName + (objName == "" ? "" : ".") + type.Name);
            }
        }

        /// <summary>
        /// Turns a value into template text in the current culture. CustomServices keys get "R" for
        /// return parcels without "R" in Services, and "K" for goodwill parcels, if not already
        /// present. Dates use "d", decimals on keys ending in Vat use percent ("P", so 0.2 reads as
        /// 20 percent), other decimals use currency ("C"), and null becomes empty text.
        /// </summary>
        private static string GetFormattedValue(string key, object value, Parcel parcel = null)
        {
            if (key.EndsWith("CustomServices") && parcel?.IsReturnParcel == true &&
                !parcel.Services.Contains("R"))
            {
                if (value == null || !value.ToString().Contains("R"))
                    value += "R";
            }

            if (key.EndsWith("CustomServices") && parcel?.IsGoodWillParcel == true)
            {
                if (value == null || !value.ToString().Contains("K"))
                    value += "K";
            }

            var valueStr = value switch
            {
                null => "",
                DateTime date => date.ToString("d"),
                decimal _ when key.EndsWith("Vat") => $"{value:P}",
                decimal _ => $"{value:C}",
                _ => value.ToString()
            };

            return valueStr;
        }

        /// <summary>
        /// Renders the HTML as an A4 portrait PDF with 1.25 cm margins, no outline, compression and
        /// the given title, and returns the bytes; nothing is written to disk here.
        /// </summary>
        public static byte[] PdfConvert(string html, string title)
        {
            return Pdf.From(html)
            .OfSize(PaperSize.A4)
            .WithTitle(title)
            .WithoutOutline()
            .WithMargins(1.25.Centimeters())
            .Portrait()
            .Comressed()
            .Content();
        }

        #region async command executes

        /// <summary>
        /// These async void handlers move their work to Task.Run so the UI thread stays free.
        /// Nothing awaits them, so two runs can overlap.
        /// </summary>
        private async void ExecuteSearchInvoicesAndCredits(object obj)
        {
            // Always searches with null and ignores Filter, so every invoice and credit is listed.
            await Task.Run(() => { SearchInvoicesAndCredits(null); });
        }

        private async void ExecuteGetHighestInvoiceAndCreditNumber(object obj)
        {
            await Task.Run(GetHighestInvoiceAndCreditNumber);
        }

        private async void ExecuteGenerateInvoices(object obj)
        {
            await Task.Run(GenerateInvoices);
        }

        private async void ExecuteGenerateCredits(object obj)
        {
            await Task.Run(GenerateCredits);
        }

        private async void ExecutePrintInvoices(object obj)
        {
            await Task.Run(() =>
            {
                // A non-empty selection is printed as it is, printed invoices included; otherwise
                // every unprinted invoice in Invoices is printed.
                var invoicesToPrint = SelectedInvoices.Any() ? SelectedInvoices : Invoices.Where(x => !x.IsPrinted).ToList();
                PrintInvoices(invoicesToPrint.ToList());
            });
        }

        private async void ExecuteExportParcelsCsv(object obj)
        {
            await Task.Run(() =>
            {
                // Only printed invoices are exported, from the selection when it has entries,
                // otherwise from Invoices.
                var invoicesToExport = SelectedInvoices.Any() ? SelectedInvoices.Where(x => x.IsPrinted).ToList() : Invoices.Where(x => x.IsPrinted).ToList();
                ExportParcelsCsv(invoicesToExport.ToList());
            });
        }

        private async void ExecuteExportInvoicesCsv(object obj)
        {
            await Task.Run(() =>
            {
                // Uses the same selection rule as the parcel export: printed invoices only, from
                // the selection or else from Invoices.
                var invoicesToExport = SelectedInvoices.Any() ? SelectedInvoices.Where(x => x.IsPrinted).ToList() : Invoices.Where(x => x.IsPrinted).ToList();
                ExportInvoicesAsCsv(invoicesToExport.ToList());
            });
        }

        private async void ExecuteExportCreditsCsv(object obj)
        {
            await Task.Run(() =>
            {
                // Only printed credits are exported, from the selection when it has entries,
                // otherwise from Credits.
                var creditsToExport = SelectedCredits.Any() ? SelectedCredits.Where(x => x.IsPrinted).ToList() : Credits.Where(x => x.IsPrinted).ToList();
                ExportCreditsAsCsv(creditsToExport.ToList());
            });
        }

        private async void ExecuteCancelInvoices(object obj)
        {
            // Acts only on the selection; there is no fallback list.
            await Task.Run(() => { CancelInvoices(SelectedInvoices?.ToList()); });
        }

        private async void ExecutePrintCredits(object obj)
        {
            // Prints the selected credits only, as a copy taken when the task starts.
            await Task.Run(() => { PrintCredits(SelectedCredits?.ToList()); });
        }

        private async void ExecutePrintReminder(object obj)
        {
            await Task.Run(() =>
            {
                // Reminders go to the selection, or else to every unpaid invoice in Invoices.
                var invoicesToPrint = SelectedInvoices.Any() ? SelectedInvoices : Invoices.Where(x => !x.IsPaid).ToList();
                PrintReminder(invoicesToPrint);
            });
        }

        private async void ExecuteSearchInvoices(object obj)
        {
            // Searches with the current Filter text.
            await Task.Run(() => SearchInvoicesAndCredits(Filter));
        }

        private async void ExecuteUpdateHighestInvoiceNumber(object obj)
        {
            await Task.Run(UpdateHighestInvoiceNumber);
        }

        private async void ExecuteUpdateHighestCreditNumber(object obj)
        {
            await Task.Run(UpdateHighestCreditNumber);
        }

        private async void ExecuteDeleteInvoices(object obj)
        {
            // A copy of the selection is taken when the task starts, so later changes to
            // SelectedInvoices do not affect the running deletion.
            await Task.Run(() => { DeleteInvoices(SelectedInvoices.ToList()); });
        }

        private async void ExecuteDeleteCredits(object obj)
        {
            await Task.Run(() => { DeleteCredits(SelectedCredits.ToList()); });
        }

        private async void ExecuteToggleIsPaid(object obj)
        {
            await Task.Run(() => { ToggleIsPaid(SelectedInvoices.ToList()); });
        }

        #endregion
    }
}
