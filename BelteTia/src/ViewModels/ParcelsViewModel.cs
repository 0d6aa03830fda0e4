/*
 * Backs a WPF parcel page. Commands from the view run their work on thread-pool tasks, and each
 * task opens its own ApplicationDbContext, attaches the parcels held by the view, changes them and
 * saves. Search fills the bound Parcels collection, and changes to it or to Progress go through
 * the application dispatcher. The save, goodwill, return and custom-service actions collect the
 * distinct invoices of the parcels they touch. They hand those invoices to
 * InvoicesViewModel.RecalculateInvoice after SaveChanges returns, then post a German status
 * message. Any exception is logged as critical and reported through SystemMessageHandler instead
 * of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;
using LoggerFactory = BelteTia.Utilities.LoggerFactory;

namespace BelteTia.ViewModels
{
    public class ParcelsViewModel : PageViewModel
    {
        private readonly ILogger _logger = LoggerFactory.Instance.CreateLogger("ParcelsViewModel");

        /// <summary>
        /// Fraction of work done, from 0 to 1, rounded to two decimals; search and delete both
        /// update it.
        /// </summary>
        private double _progress;
        private string _filter;
        /// <summary>
        /// Starts false so the result grid stays hidden until the first search sets it to true.
        /// </summary>
        private bool _searchResultGridIsVisible = false;
        private bool _canSaveParcels;
        private ObservableCollection<CustomServicePrice> _customServicePrices;

        public double Progress
        {
            get => _progress;
            set => RaisePropertyChanged(ref _progress, value, nameof(Progress));
        }

        public string Filter
        {
            get => _filter;
            set => RaisePropertyChanged(ref _filter, value, nameof(Filter));
        }

        public bool SearchResultGridIsVisible
        {
            get => _searchResultGridIsVisible;
            set => RaisePropertyChanged(ref _searchResultGridIsVisible, value, nameof(SearchResultGridIsVisible));
        }

        public bool CanSaveParcels
        {
            get => _canSaveParcels;
            set => RaisePropertyChanged(ref _canSaveParcels, value, nameof(CanSaveParcels));
        }

        /// <summary>
        /// Bound to the result grid; it is changed only inside dispatcher calls because the
        /// commands run off the UI thread.
        /// </summary>
        public ObservableCollection<Parcel> Parcels { get; set; }
        /// <summary>
        /// The targets of the goodwill, return, custom-service and delete commands; delete falls
        /// back to all shown parcels when this is empty.
        /// </summary>
        public List<Parcel> SelectedParcels { get; set; } = new List<Parcel>();
        /// <summary>
        /// Parcels waiting for SaveParcelsCommand; it is cleared only after a successful save.
        /// </summary>
        public List<Parcel> ModifiedParcels { get; set; } = new List<Parcel>();
        public ObservableCollection<CustomServicePrice> CustomServicePrices
        {
            get => _customServicePrices;
            set => RaisePropertyChanged(ref _customServicePrices, value, nameof(CustomServicePrices));
        }

        public ICommand SearchParcelsCommand { get; set; }
        public ICommand MarkAsGoodwillParcelCommand { get; set; }
        public ICommand MarkAsReturnParcelCommand { get; set; }
        public ICommand SaveParcelsCommand { get; set; }
        public ICommand DeleteParcelsCommand { get; set; }
        public ICommand AddCustomServiceToParcelsCommand { get; set; }

        public ParcelsViewModel(MainViewModel mvm) : base(mvm)
        {
            Parcels = new ObservableCollection<Parcel>();

            // Each command wraps its work in Task.Run so the database calls do not block the UI
            // thread; the handlers marshal UI updates back themselves.
            SearchParcelsCommand = new Command(async () =>
            {
                await Task.Run(() => SearchParcels(Filter));
            });

            MarkAsGoodwillParcelCommand = new Command(async () =>
            {
                await Task.Run(() =>
                {
                    MarkAsGoodWillParcel(SelectedParcels);
                });
            });

            MarkAsReturnParcelCommand = new Command(async () =>
            {
                await Task.Run(() => MarkAsReturnParcel(SelectedParcels));
            });

            SaveParcelsCommand = new Command(async () =>
            {
                await Task.Run(() => SaveParcels(ModifiedParcels));
            });

            DeleteParcelsCommand = new Command(async () =>
            {
                // Both branches pass a ToList snapshot, because DeleteParcels removes entries from
                // Parcels while it is still iterating over its argument.
                await Task.Run(() => DeleteParcels(SelectedParcels.ToList().Any() ? SelectedParcels.ToList() : Parcels.ToList()));
            });
            AddCustomServiceToParcelsCommand = new CommandParam(async (param) =>
            {
                // If the parameter is not a CustomServicePrice, null is passed on, and reading its
                // Code then throws inside the method's try block.
                await Task.Run(() => AddCustomServiceToParcel(SelectedParcels, param as CustomServicePrice));
            });

            // Fills CustomServicePrices with the default custom-service prices through the base
            // class's background loader.
            LoadInBackground(GetDefaultCustomServices);
        }

        private void DeleteParcels(IEnumerable<Parcel> parcels)
        {
            try
            {
                // An empty selection returns at once, with no context, no save and no message.
                if (parcels != null && !parcels.Any())
                    return;

                using ApplicationDbContext db = new ApplicationDbContext();
                int count = parcels.Count();
                int iteration = 0;
                List<Invoice> invoices = new List<Invoice>();

                foreach (Parcel parcel in parcels)
                {
                    // The parcel is attached before the invoice check, so a skipped parcel is
                    // still tracked, but nothing about it is changed.
                    db.Attach(parcel);
                    // Parcels that already belong to an invoice are left in place, both in the
                    // database and in the grid.
                    if (parcel.Invoice is not null)
                    {
                        continue;
                    }

                    db.Parcels.Remove(parcel);
                    iteration++;

                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        // For example, the first of three deleted parcels sets Progress to
                        // Math.Round(1/3.0, 2) = 0.33.
                        Progress = Math.Round((double)iteration / count, 2);
                        // The parcel leaves the grid as soon as it is queued for removal, before
                        // SaveChanges runs.
                        Parcels.Remove(parcel);
                    });
                }

                db.SaveChanges();

                InvoicesViewModel.RecalculateInvoice(invoices);
                SystemMessageHandler.AddMessage(invoices.Any() ? $"{iteration} Pakete gelöscht. Rechnungen neu generiert." : $"{iteration} Pakete gelöscht.", false);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error deleting parcels");
                SystemMessageHandler.AddMessage("Fehler beim Löschen der Pakete", true);
            }
        }

        /// <summary>
        /// Runs on whatever thread calls it; assigning the property raises change notification, so
        /// the view picks up the new collection.
        /// </summary>
        internal void GetDefaultCustomServices()
        {
            using ApplicationDbContext db = new ApplicationDbContext();
            CustomServicePrices = new ObservableCollection<CustomServicePrice>(db.GetDefaultCustomServicePrices());
        }

        private void SearchParcels(string filter)
        {
            // Clears old results on the UI thread before any query runs, so an empty search still
            // leaves an empty grid.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Parcels.Clear();
                SearchResultGridIsVisible = true;
            });

            using ApplicationDbContext db = new ApplicationDbContext();
            IdentityFilter idFilter = new IdentityFilter(filter);
            // When IdentityFilter yields an identifier, the search is an exact ParcelNumber match
            // with all navigation data loaded eagerly, and the full scan below is skipped.
            if (idFilter.Identifier is not null)
            {
                Parcel parcel = db.Parcels
                    .Include(x => x.ParcelServices)
                    .Include(x => x.Customer)
                    .Include(x => x.Invoice)
                    .ThenInclude(i => i.Customer)
                    .SingleOrDefault(x => x.ParcelNumber == idFilter.Filter);
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    SearchResultGridIsVisible = true;
                    if (parcel is not null) Parcels.Add(parcel);
                });
                return;
            }

            // Every readable, non-indexed public instance property of Parcel takes part in the
            // text search.
            List<System.Reflection.PropertyInfo> properties = typeof(Parcel).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(x => x.CanRead && x.GetIndexParameters().Length == 0)
                .ToList();

            // Only parcels without a credit whose invoice is missing or unpaid are candidates.
            IQueryable<Parcel> searchedParcels = db.Parcels.Where(x => x.Credit == null && (x.Invoice == null || x.Invoice.IsPaid == false));
            // A double, so that iteration / total below divides as floating point rather than
            // truncating to 0.
            double total = searchedParcels.Count();
            int iteration = 0;

            foreach (Parcel parcel in searchedParcels)
            {
                foreach (System.Reflection.PropertyInfo pi in properties)
                {
                    // With an empty filter, the first property already passes, so every candidate
                    // parcel is added.
                    if (!string.IsNullOrEmpty(filter))
                    {
                        // Properties whose value is null are skipped; the others are compared
                        // through ToString, ignoring case.
                        string value = pi.GetValue(parcel)?.ToString();
                        if (value == null || !value.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }
                    // Related data is loaded only for parcels that match, and each is loaded once
                    // because of the break below.
                    db.Entry(parcel).Reference(x => x.Customer).Load();
                    db.Entry(parcel).Collection(x => x.ParcelServices).Load();
                    db.Entry(parcel).Reference(x => x.Invoice).Query().Include(x => x.Customer).Load();

                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        SearchResultGridIsVisible = true;
                        Parcels.Add(parcel);
                    });
                    // Stops at the first matching property so a parcel is never added twice.
                    break;
                }

                iteration++;
                // For example, after 3 of 8 candidates, Progress becomes Math.Round(0.375, 2) =
                // 0.38.
                double progress = Math.Round(iteration / total, 2);
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Progress = progress;
                });
            }
            // Sets Progress to 1 at the end even when there were no candidates and the loop never
            // ran.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Progress = 1;
            });
        }

        private void SaveParcels(IEnumerable<Parcel> parcels)
        {
            try
            {
                if (parcels != null && !parcels.Any())
                    return;

                using ApplicationDbContext db = new ApplicationDbContext();
                int iteration = 0;
                // Countries are read once and shared by every parcel's IG calculation.
                List<Country> countries = db.Countries.ToList();
                List<Invoice> invoices = new List<Invoice>();

                foreach (Parcel parcel in parcels)
                {
                    // The parcel comes from the grid, not this context, so it is attached before
                    // its state is changed.
                    db.Attach(parcel);
                    // Prices are looked up per parcel, because parcels in one batch may belong to
                    // different customers.
                    Customer customer = db.Customers.Find(parcel.CustomerKey);
                    List<Price> prices = PricesViewModel.GetCustomerPrices(db, customer);
                    List<ServicePrice> servicePrices = PricesViewModel.GetCustomerServicePrices(db, customer, out List<ServicePrice> defaultServicePrices);
                    List<CustomServicePrice> customServicePrices = PricesViewModel.GetCustomerCustomServicePrices(db, customer, out List<CustomServicePrice> defaultCustomServicePrices);

                    // A goodwill parcel gets an IG amount and a services amount of 0, and its
                    // custom services are still priced below.
                    parcel.IgAmount = parcel.IsGoodWillParcel
                        ? 0
                        : Calculation.CalculateIgAmount(parcel.GlsAmount,
                                                    parcel.Modification,
                                                    parcel.ParcelWeight,
                                                    parcel.CountryCode,
                                                    prices,
                                                    null,
                                                    countries,
                                                    parcel.Services,
                                                    parcel.IsNewParcel);
                    parcel.ServicesAmount = parcel.IsGoodWillParcel
                        ? 0
                        : Calculation.CalculateServicesAmount(parcel.Services,
                                                parcel.CountryCode,
                                                servicePrices,
                                                defaultServicePrices,
                                                out List<string> _);
                    // The discarded out list is not used here; only the amount is kept.
                    parcel.CustomServicesAmount = Calculation.CalculateCustomServicesAmount(parcel.CustomServices, customServicePrices, defaultCustomServicePrices, out List<string> _);

                    if (parcel.Invoice is not null)
                    {
                        // Invoices are compared by InvoiceId, so an invoice shared by several
                        // parcels is recalculated once.
                        if (invoices.All(x => x.InvoiceId != parcel.Invoice.InvoiceId))
                        {
                            invoices.Add(parcel.Invoice);
                        }
                    }

                    // Marking the whole entity Modified writes every column, not just the
                    // recomputed amounts.
                    db.Entry(parcel).State = EntityState.Modified;
                    iteration++;
                }

                db.SaveChanges();

                // Reached only when SaveChanges did not throw; otherwise the catch reports the
                // error and ModifiedParcels keeps its entries for a retry.
                InvoicesViewModel.RecalculateInvoice(invoices);
                ModifiedParcels.Clear();
                // Turns off the save action until the view adds new modifications.
                CanSaveParcels = false;

                SystemMessageHandler.AddMessage(invoices.Any() ? $"{iteration} Pakete gespeichert. Rechnung(en) neu generiert." : $"{iteration} Pakete gespeichert.", false);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error saving parcels");
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Pakete.", true);
            }
        }

        private void MarkAsGoodWillParcel(IEnumerable<Parcel> parcels)
        {
            try
            {
                if (parcels != null && !parcels.Any())
                    return;

                using ApplicationDbContext db = new ApplicationDbContext();
                int iteration = 0;
                List<Invoice> invoices = new List<Invoice>();

                foreach (Parcel parcel in parcels)
                {
                    db.Attach(parcel);

                    // A toggle: a parcel that is already marked is unmarked, and the success
                    // message therefore says "(de)markiert".
                    parcel.IsGoodWillParcel = !parcel.IsGoodWillParcel;

                    // Only marking zeroes the amounts; unmarking leaves IgAmount and
                    // ServicesAmount at their current values.
                    if (parcel.IsGoodWillParcel)
                    {
                        parcel.IgAmount = 0;
                        parcel.ServicesAmount = 0;
                    }

                    if (parcel.Invoice is not null)
                    {
                        if (invoices.All(x => x.InvoiceId != parcel.Invoice.InvoiceId))
                        {
                            invoices.Add(parcel.Invoice);
                        }
                    }

                    db.Entry(parcel).State = EntityState.Modified;
                    iteration++;
                }

                db.SaveChanges();

                InvoicesViewModel.RecalculateInvoice(invoices);

                SystemMessageHandler.AddMessage(invoices.Any() ? $"{iteration} Pakete als Kulanz (de)markiert. Rechnung(en) neu generiert." : $"{iteration} Pakete als Kulanz (de)markiert.", false);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error marking parcels as good will");
                SystemMessageHandler.AddMessage("Fehler beim Markieren der Pakete als Kulanz.", true);
            }
        }

        private void MarkAsReturnParcel(IEnumerable<Parcel> parcels)
        {
            try
            {
                if (parcels != null && !parcels.Any())
                    return;

                using ApplicationDbContext db = new ApplicationDbContext();
                int iteration = 0;
                List<Invoice> invoices = new List<Invoice>();

                foreach (Parcel parcel in parcels)
                {
                    // The invoice is read from the object as the view holds it, before it is
                    // attached to this context.
                    if (parcel.Invoice is not null)
                    {
                        if (invoices.All(x => x.InvoiceId != parcel.Invoice.InvoiceId))
                        {
                            invoices.Add(parcel.Invoice);
                        }
                    }
                    db.Attach(parcel);

                    // Also a toggle, so running it twice on the same selection restores the
                    // original flag.
                    parcel.IsReturnParcel = !parcel.IsReturnParcel;

                    db.Entry(parcel).State = EntityState.Modified;
                    iteration++;
                }

                db.SaveChanges();

                InvoicesViewModel.RecalculateInvoice(invoices);

                SystemMessageHandler.AddMessage(invoices.Any() ? $"{iteration} Pakete als Retoure (de)markiert. Rechnung(en) neu generiert." : $"{iteration} Pakete als Retoure (de)markiert.", false);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error marking parcels as returns");
                SystemMessageHandler.AddMessage("Fehler beim Markieren der Pakete als Retoure.", true);
            }
        }

        private void AddCustomServiceToParcel(IEnumerable<Parcel> parcels, CustomServicePrice customServicePrice)
        {
            try
            {
                if (parcels != null && !parcels.Any())
                    return;

                using ApplicationDbContext db = new ApplicationDbContext();
                int iteration = 0;
                List<Invoice> invoices = new List<Invoice>();

                foreach (Parcel parcel in parcels)
                {
                    if (parcel.Invoice is not null)
                    {
                        if (invoices.All(x => x.InvoiceId != parcel.Invoice.InvoiceId))
                        {
                            invoices.Add(parcel.Invoice);
                        }
                    }

                    db.Attach(parcel);

                    // The code is merged into the parcel's existing service string; see
                    // AddCustomService for how duplicates are handled.
                    parcel.CustomServices = AddCustomService(parcel.CustomServices, customServicePrice.Code);

                    db.Entry(parcel).State = EntityState.Modified;
                    iteration++;
                }

                db.SaveChanges();

                InvoicesViewModel.RecalculateInvoice(invoices);

                SystemMessageHandler.AddMessage(invoices.Any() ? $"Custom Service {customServicePrice.Code} zu {iteration} Paket(en) hinzugefügt. Rechnungen neu generiert." : $"Custom Service {customServicePrice.Code} zu {iteration} Paket(en) hinzugefügt.", false);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error marking parcels as returns");
                SystemMessageHandler.AddMessage("Fehler beim Markieren der Pakete als Retoure.", true);
            }
        }

        /// <summary>
        /// Treats each character of the existing string as one code. For example, "AB" with "C"
        /// gives "ABC", and "AB" with "B" stays "AB". A null or empty existing string returns the
        /// code itself, and an empty code leaves the string unchanged.
        /// </summary>
        internal static string AddCustomService(string parcelCustomServices, string code)
        {
            if (string.IsNullOrEmpty(parcelCustomServices))
            {
                return code;
            }

            if (string.IsNullOrEmpty(code))
            {
                return parcelCustomServices;
            }

            IEnumerable<string> codes = parcelCustomServices.ToCharArray().Select(x => x.ToString());
            if (codes.Any(x => x == code))
            {
                return parcelCustomServices;
            }

            parcelCustomServices += code;
            return parcelCustomServices;
        }
    }
}
