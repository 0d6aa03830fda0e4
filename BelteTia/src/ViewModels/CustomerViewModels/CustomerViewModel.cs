/*
 * Backs a customer page: searching customers, editing and saving the selected one, and creating,
 * saving and deleting its prices, intermediary prices, service prices, custom service prices,
 * per-invoice services and surcharges. Search, the saves and the list deletes run inside Task.Run,
 * each database action opens its own ApplicationDbContext, and changes to bound flags and
 * collections are sent back through the WPF dispatcher. Setting SelectedCustomer drives the page:
 * it recomputes the visibility and Can* flags, starts loading that customer's parcels and
 * refreshes the properties derived from the customer. Defaults loaded at construction feed the
 * Create* methods, and each of those then starts the matching save command.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;

namespace BelteTia.ViewModels.CustomerViewModels
{
    public class CustomerViewModel : PageViewModel
    {
        /// <summary>
        /// Used in the catch blocks to record failures of the database actions, next to the message
        /// shown to the user.
        /// </summary>
        private readonly ILogger _logger = BelteTia.Utilities.LoggerFactory.Instance.CreateLogger("CustomerViewModel");
        /// <summary>
        /// Fraction of customers scanned during a text search, from 0 to 1 rounded to two places;
        /// SearchCustomers writes it through the dispatcher.
        /// </summary>
        private double _progress;
        private string _filter;

        /// <summary>
        /// Holds the customers flagged IsIntermediary. GetIntermediaries replaces it on each load
        /// and search, and SaveCustomer appends a newly saved intermediary.
        /// </summary>
        private ObservableCollection<Customer> _intermediaries;
        /// <summary>
        /// Written only through the SelectedCustomer setter, so the flag updates, parcel load and
        /// notifications always run with it.
        /// </summary>
        private Customer _selectedCustomer;

        /// <summary>
        /// Set when a customer is created and cleared after a successful save or a delete.
        /// </summary>
        private bool _customerDetailsAreChanged;
        /// <summary>
        /// Each price section has a visible flag plus save, delete and create flags.
        /// UpdateVisibilityFlags sets them on selection, and the Create, Save and Delete methods
        /// switch them between the state with rows and the empty state.
        /// </summary>
        private bool _pricesAreVisible;
        private bool _intermediaryPricesAreVisible;
        private bool _canSavePrices;
        private bool _canSaveIntermediaryPrices;
        private bool _canDeletePrices;
        private bool _canDeleteIntermediaryPrices;
        private bool _canCreatePrices;
        private bool _canCreateIntermediaryPrices;

        /// <summary>
        /// The same four-flag scheme, kept separately for service prices, custom service prices and
        /// per-invoice services.
        /// </summary>
        private bool _servicePricesAreVisible;
        private bool _customServicePricesAreVisible;
        private bool _invoiceServicesAreVisible;
        private bool _canSaveServices;
        private bool _canSaveCustomServices;
        private bool _canSaveInvoiceServices;
        private bool _canDeleteServices;
        private bool _canDeleteCustomServices;
        private bool _canDeleteInvoiceServices;
        private bool _canCreateServices;
        private bool _canCreateCustomServices;
        private bool _canCreateInvoiceServices;

        /// <summary>
        /// The same four-flag scheme for surcharges.
        /// </summary>
        private bool _surchargesAreVisible;
        private bool _canSaveSurcharges;
        private bool _canDeleteSurcharges;
        private bool _canCreateSurcharges;
        /// <summary>
        /// Parcels of the selected customer, invoiced ones and uninvoiced ones together, filled by
        /// LoadSelectedCustomerParcels.
        /// </summary>
        private ObservableCollection<Parcel> _selectedCustomerParcels;

        public double Progress
        {
            get => _progress;
            set => RaisePropertyChanged(ref _progress, value);
        }

        /// <summary>
        /// Search text from the view; SearchCustomersCommand reads it when its task starts, not
        /// when the command is created.
        /// </summary>
        public string Filter
        {
            get => _filter;
            set => RaisePropertyChanged(ref _filter, value);
        }

        public ICommand SearchCustomersCommand { get; set; }
        public ICommand SaveCustomerCommand { get; set; }
        public ICommand NewCustomerCommand { get; set; }
        public ICommand DeleteCustomerCommand { get; set; }
        public ObservableCollection<Customer> Customers { get; set; }

        public ObservableCollection<Customer> Intermediaries
        {
            get => _intermediaries;
            set => RaisePropertyChanged(ref _intermediaries, value);
        }

        /// <summary>
        /// Computed on each read. Adding to Customers raises CollectionChanged but not a change of
        /// this property, so SearchCustomers raises it by name after adding rows.
        /// </summary>
        public bool SearchResultGridIsVisible => (Customers.Any());

        public Customer SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                // The field is stored first so the flag updates and notifications below see the
                // new customer. LoadSelectedCustomerParcels returns at its first await, so parcels
                // arrive later, while a null customer or an empty Id clears them at once. The four
                // named notifications refresh properties computed from SelectedCustomer, which
                // have no setters of their own to raise them.
                RaisePropertyChanged(ref _selectedCustomer, value);
                UpdateVisibilityFlags(value);
                LoadSelectedCustomerParcels(value?.Id);
                OnPropertyChanged("CanDeleteCustomer");
                OnPropertyChanged("CustomerDetailsAreVisible");
                OnPropertyChanged("SelectedCustomerOpenInvoices");
                OnPropertyChanged("SelectedCustomerPastInvoices");
            }
        }

        public bool CustomerDetailsAreChanged
        {
            get => _customerDetailsAreChanged;
            set => RaisePropertyChanged(ref _customerDetailsAreChanged, value);
        }

        public bool CustomerDetailsAreVisible => SelectedCustomer != null;
        /// <summary>
        /// False with no selection and whenever the selected customer has any loaded invoice or
        /// uninvoiced parcel; see ValidateCustomerRelations.
        /// </summary>
        public bool CanDeleteCustomer => ValidateCustomerRelations(SelectedCustomer);

        public bool PricesAreVisible
        {
            get => _pricesAreVisible;
            set => RaisePropertyChanged(ref _pricesAreVisible, value);
        }

        public bool IntermediaryPricesAreVisible
        {
            get => _intermediaryPricesAreVisible;
            set => RaisePropertyChanged(ref _intermediaryPricesAreVisible, value);
        }

        public bool CanSavePrices
        {
            get => _canSavePrices;
            set => RaisePropertyChanged(ref _canSavePrices, value);
        }

        public bool CanSaveIntermediaryPrices
        {
            get => _canSaveIntermediaryPrices;
            set => RaisePropertyChanged(ref _canSaveIntermediaryPrices, value);
        }

        public bool CanDeletePrices
        {
            get => _canDeletePrices;
            set => RaisePropertyChanged(ref _canDeletePrices, value);
        }

        public bool CanDeleteIntermediaryPrices
        {
            get => _canDeleteIntermediaryPrices;
            set => RaisePropertyChanged(ref _canDeleteIntermediaryPrices, value);
        }

        public bool CanCreatePrices
        {
            get => _canCreatePrices;
            set => RaisePropertyChanged(ref _canCreatePrices, value);
        }

        public bool CanCreateIntermediaryPrices
        {
            get => _canCreateIntermediaryPrices;
            set => RaisePropertyChanged(ref _canCreateIntermediaryPrices, value);
        }

        /// <summary>
        /// The Default* lists are filled by GetDefaults in the background and are null until it has
        /// run; the Create* methods and the custom and per-invoice service saves read them.
        /// </summary>
        public IEnumerable<Price> DefaultPrices { get; set; }

        public IEnumerable<IntermediaryPrice> DefaultIntermediaryPrices { get; set; }

        public ICommand CreatePricesCommand { get; set; }
        public ICommand SavePricesCommand { get; set; }
        public ICommand DeletePricesCommand { get; set; }

        public ICommand CreateIntermediaryPricesCommand { get; set; }
        public ICommand SaveIntermediaryPricesCommand { get; set; }
        public ICommand DeleteIntermediaryPricesCommand { get; set; }

        public bool ServicePricesAreVisible
        {
            get => _servicePricesAreVisible;
            set => RaisePropertyChanged(ref _servicePricesAreVisible, value);
        }

        public bool CustomServicePricesAreVisible
        {
            get => _customServicePricesAreVisible;
            set => RaisePropertyChanged(ref _customServicePricesAreVisible, value);
        }

        public bool InvoiceServicesAreVisible
        {
            get => _invoiceServicesAreVisible;
            set => RaisePropertyChanged(ref _invoiceServicesAreVisible, value);
        }

        public bool CanSaveServices
        {
            get => _canSaveServices;
            set => RaisePropertyChanged(ref _canSaveServices, value);
        }

        public bool CanSaveCustomServices
        {
            get => _canSaveCustomServices;
            set => RaisePropertyChanged(ref _canSaveCustomServices, value);
        }

        public bool CanSaveInvoiceServices
        {
            get => _canSaveInvoiceServices;
            set => RaisePropertyChanged(ref _canSaveInvoiceServices, value);
        }

        public bool CanDeleteServices
        {
            get => _canDeleteServices;
            set => RaisePropertyChanged(ref _canDeleteServices, value);
        }

        public bool CanDeleteCustomServices
        {
            get => _canDeleteCustomServices;
            set => RaisePropertyChanged(ref _canDeleteCustomServices, value);
        }

        public bool CanDeleteInvoiceServices
        {
            get => _canDeleteInvoiceServices;
            set => RaisePropertyChanged(ref _canDeleteInvoiceServices, value);
        }

        public bool CanCreateServices
        {
            get => _canCreateServices;
            set => RaisePropertyChanged(ref _canCreateServices, value);
        }

        public bool CanCreateCustomServices
        {
            get => _canCreateCustomServices;
            set => RaisePropertyChanged(ref _canCreateCustomServices, value);
        }

        public bool CanCreateInvoiceServices
        {
            get => _canCreateInvoiceServices;
            set => RaisePropertyChanged(ref _canCreateInvoiceServices, value);
        }

        public IEnumerable<ServicePrice> DefaultServices { get; set; }

        public IEnumerable<CustomServicePrice> DefaultCustomServices { get; set; }

        public IEnumerable<InvoiceService> DefaultInvoiceServices { get; set; }

        public ICommand CreateServicesCommand { get; set; }
        public ICommand CreateCustomServicesCommand { get; set; }
        public ICommand CreateInvoiceServicesCommand { get; set; }
        public ICommand SaveServicesCommand { get; set; }
        public ICommand SaveCustomServicesCommand { get; set; }
        public ICommand SaveInvoiceServicesCommand { get; set; }
        public ICommand DeleteServicesCommand { get; set; }
        public ICommand DeleteCustomServicesCommand { get; set; }
        public ICommand DeleteInvoiceServicesCommand { get; set; }

        public bool SurchargesAreVisible
        {
            get => _surchargesAreVisible;
            set => RaisePropertyChanged(ref _surchargesAreVisible, value);
        }

        public bool CanSaveSurcharges
        {
            get => _canSaveSurcharges;
            set => RaisePropertyChanged(ref _canSaveSurcharges, value);
        }

        public bool CanDeleteSurcharges
        {
            get => _canDeleteSurcharges;
            set => RaisePropertyChanged(ref _canDeleteSurcharges, value);
        }

        public bool CanCreateSurcharges
        {
            get => _canCreateSurcharges;
            set => RaisePropertyChanged(ref _canCreateSurcharges, value);
        }

        public IEnumerable<Surcharge> DefaultSurcharges { get; set; }

        public ICommand CreateSurchargesCommand { get; set; }
        public ICommand SaveSurchargesCommand { get; set; }
        public ICommand DeleteSurchargesCommand { get; set; }

        /// <summary>
        /// Built anew on every read from the selected customer's loaded invoices: paid ones here,
        /// unpaid ones in the next property. A null customer or null Invoices gives an empty
        /// collection. The SelectedCustomer setter raises both names so a new selection refreshes
        /// them.
        /// </summary>
        public ObservableCollection<Invoice> SelectedCustomerPastInvoices =>
            new ObservableCollection<Invoice>(SelectedCustomer?.Invoices?.Where(x => x.IsPaid) ?? new List<Invoice>());

        public ObservableCollection<Invoice> SelectedCustomerOpenInvoices =>
            new ObservableCollection<Invoice>(SelectedCustomer?.Invoices?.Where(x => !x.IsPaid) ?? new List<Invoice>());

        /// <summary>
        /// Keeps the parcels that reference an invoice. The SelectedCustomerParcels setter raises
        /// this name, so replacing that collection refreshes this one, while adding items to it
        /// does not.
        /// </summary>
        public ObservableCollection<Parcel> SelectedCustomerInvoicedParcels =>
            new ObservableCollection<Parcel>(SelectedCustomerParcels.Where(x => x.Invoice != null));

        public ObservableCollection<Parcel> SelectedCustomerParcels
        {
            get => _selectedCustomerParcels;
            set
            {
                RaisePropertyChanged(ref _selectedCustomerParcels, value);
                OnPropertyChanged("SelectedCustomerInvoicedParcels");
            }
        }

        public CustomerViewModel(MainViewModel mvm) : base(mvm)
        {
            // Search, the saves and the list deletes run their work on the thread pool through
            // Task.Run, so they send bound changes through the dispatcher. Each lambda reads
            // SelectedCustomer, Filter and the Default* lists when the command runs, not when it
            // is created here.
            SearchCustomersCommand = new Command(async () => await Task.Run(() => SearchCustomers(Filter)));
            // Creating a customer and the Create* list methods run directly on the thread that
            // executes the command; each Create* starts the matching save command, which then
            // works in the background.
            NewCustomerCommand = new Command(CreateCustomer);
            CreatePricesCommand = new Command(CreatePrices);
            CreateIntermediaryPricesCommand = new Command(CreateIntermediaryPrices);
            CreateServicesCommand = new Command(CreateServices);
            CreateCustomServicesCommand = new Command(CreateCustomServices);
            CreateInvoiceServicesCommand = new Command(CreateInvoiceServices);
            CreateSurchargesCommand = new Command(CreateSurcharges);
            SaveCustomerCommand = new Command(async () => await Task.Run(() => SaveCustomer(SelectedCustomer)));
            SavePricesCommand = new Command(async () =>
                await Task.Run(() => SavePrices(SelectedCustomer.Prices, SelectedCustomer)));
            SaveIntermediaryPricesCommand = new Command(async () =>
                await Task.Run(() =>
                    SaveIntermediaryPrices(SelectedCustomer.IntermediaryPrices, SelectedCustomer)));
            SaveServicesCommand = new Command(async () =>
                await Task.Run(() => SaveServices(SelectedCustomer.ServicePrices, SelectedCustomer)));
            SaveCustomServicesCommand = new Command(async () =>
                await Task.Run(() =>
                    SaveCustomServices(SelectedCustomer.CustomServicePrices, DefaultCustomServices, SelectedCustomer)));
            SaveInvoiceServicesCommand = new Command(async () =>
                await Task.Run(() =>
                    SaveInvoiceServices(SelectedCustomer.InvoiceServices, DefaultInvoiceServices, SelectedCustomer)));
            SaveSurchargesCommand = new Command(async () =>
                await Task.Run(() => SaveSurcharges(SelectedCustomer.Surcharges, SelectedCustomer)));
            // Customer deletion is bound directly and runs on the calling thread, unlike the list
            // deletes that follow.
            DeleteCustomerCommand = new Command(DeleteCustomer);
            DeletePricesCommand = new Command(async () =>
                await Task.Run(() => DeletePrices(SelectedCustomer.Prices, SelectedCustomer)));
            DeleteIntermediaryPricesCommand = new Command(async () =>
                await Task.Run(() => DeleteIntermediaryPrices(SelectedCustomer.IntermediaryPrices, SelectedCustomer)));
            DeleteServicesCommand = new Command(async () =>
                await Task.Run(() => DeleteServices(SelectedCustomer.ServicePrices, SelectedCustomer)));
            DeleteCustomServicesCommand = new Command(async () =>
                await Task.Run(() => DeleteCustomServices(SelectedCustomer.CustomServicePrices, SelectedCustomer)));
            DeleteInvoiceServicesCommand = new Command(async () =>
                await Task.Run(() => DeleteInvoiceServices(SelectedCustomer.InvoiceServices, SelectedCustomer)));
            DeleteSurchargesCommand = new Command(async () =>
                await Task.Run(() => DeleteSurcharges(SelectedCustomer.Surcharges, SelectedCustomer)));
            // Both collections are created before the background loads start, since
            // SearchResultGridIsVisible and SelectedCustomerInvoicedParcels enumerate them.
            Customers = new ObservableCollection<Customer>();
            SelectedCustomerParcels = new ObservableCollection<Parcel>();
            // Defaults and intermediaries are handed to the base class's LoadInBackground; until
            // GetDefaults has run the Default* properties are null.
            LoadInBackground(GetDefaults);
            LoadInBackground(GetIntermediaries);
        }

        /// <summary>
        /// Needs a selected customer and loaded DefaultSurcharges. Each default passes through
        /// CopyFrom and the results replace the customer's list, then the save command starts
        /// without being awaited. The flags move to the state with rows right away; on success the
        /// save writes the same three values again.
        /// </summary>
        private void CreateSurcharges()
        {
            SelectedCustomer.Surcharges = new ObservableCollection<Surcharge>(DefaultSurcharges.Select(x => x.CopyFrom()));
            SaveSurchargesCommand.Execute(null);
            SurchargesAreVisible = true;
            CanSaveSurcharges = false;
            CanDeleteSurcharges = true;
            CanCreateSurcharges = false;
        }

        /// <summary>
        /// Works like CreateSurcharges but sorts the new entries by Code before saving, so the
        /// saved list and the grid follow code order.
        /// </summary>
        private void CreateServices()
        {
            SelectedCustomer.ServicePrices = new ObservableCollection<ServicePrice>(DefaultServices
                .Select(x => x.CopyFrom())
                .OrderBy(x => x.Code));
            SaveServicesCommand.Execute(null);
            ServicePricesAreVisible = true;
            CanSaveServices = false;
            CanDeleteServices = true;
            CanCreateServices = false;
        }

        private void CreateCustomServices()
        {
            // With no default custom services to copy from, or before they are loaded, a message is
            // shown and the customer's list is left unchanged.
            if (!DefaultCustomServices?.Any() ?? true)
            {
                SystemMessageHandler.AddMessage("Es wurden noch keine Default Custom Services angelegt.", true);
                return;
            }

            // Sorted by Code before the save command runs; SaveCustomServices rejects the whole
            // list if any Code is missing from DefaultCustomServices.
            SelectedCustomer.CustomServicePrices = new ObservableCollection<CustomServicePrice>(DefaultCustomServices
                .Select(x => x.CopyFrom())
                .OrderBy(x => x.Code));
            SaveCustomServicesCommand.Execute(null);
            CustomServicePricesAreVisible = true;
            CanSaveCustomServices = false;
            CanDeleteCustomServices = true;
            CanCreateCustomServices = false;
        }

        private void CreateInvoiceServices()
        {
            // With no default per-invoice services to copy from, or before they are loaded, a
            // message is shown and the customer's list is left unchanged.
            if (!DefaultInvoiceServices?.Any() ?? true)
            {
                SystemMessageHandler.AddMessage("Es wurden noch keine default Services pro Rechnung angelegt.", true);
                return;
            }

            // Sorted by Code before saving; SaveInvoiceServices rejects the whole list if any Code
            // is missing from DefaultInvoiceServices.
            SelectedCustomer.InvoiceServices = new ObservableCollection<InvoiceService>(DefaultInvoiceServices
                .Select(x => x.CopyFrom())
                .OrderBy(x => x.Code));
            SaveInvoiceServicesCommand.Execute(null);
            InvoiceServicesAreVisible = true;
            CanSaveInvoiceServices = false;
            CanDeleteInvoiceServices = true;
            CanCreateInvoiceServices = false;
        }

        /// <summary>
        /// Needs loaded DefaultPrices. Entries are sorted by Weight, so defaults with weights 10,
        /// 2.5 and 31.5 come out as 2.5, 10, 31.5; CreateIntermediaryPrices later derives its rows
        /// from this list.
        /// </summary>
        private void CreatePrices()
        {
            SelectedCustomer.Prices = new ObservableCollection<Price>(DefaultPrices.Select(x => x.CopyFrom())
                .OrderBy(x => x.Weight));
            SavePricesCommand.Execute(null);
            PricesAreVisible = true;
            CanSavePrices = false;
            CanDeletePrices = true;
            CanCreatePrices = false;
        }

        /// <summary>
        /// Intermediary prices come from the customer's own prices, so a customer without prices
        /// gets a message and no change.
        /// </summary>
        private void CreateIntermediaryPrices()
        {
            if (!SelectedCustomer.Prices?.Any() ?? true)
            {
                SystemMessageHandler.AddMessage($"Kunde {SelectedCustomer.Name} hat noch keine Preise.", true);
                return;
            }

            // Each customer price goes through CopyFromPrice and the result is sorted by Weight;
            // SaveIntermediaryPrices then checks every entry against the customer's prices before
            // writing.
            SelectedCustomer.IntermediaryPrices =
                new ObservableCollection<IntermediaryPrice>(SelectedCustomer.Prices
                    .Select(x => x.CopyFromPrice())
                    .OrderBy(x => x.Weight));
            SaveIntermediaryPricesCommand.Execute(null);
            IntermediaryPricesAreVisible = true;
            CanSaveIntermediaryPrices = false;
            CanDeleteIntermediaryPrices = true;
            CanCreateIntermediaryPrices = false;
        }

        /// <summary>
        /// Runs on a worker thread with its own context. Attaching the customer first tracks it as
        /// existing, so new surcharges linked to it do not cause it to be inserted. Id 0 marks a
        /// surcharge not yet stored: it is linked to the customer and added, so SaveChanges inserts
        /// it. Any other Id is marked Modified and all its columns are written back. Everything
        /// goes out in one SaveChanges; on an exception the error is logged and reported and the
        /// flags keep their values.
        /// </summary>
        private void SaveSurcharges(IEnumerable<Surcharge> surcharges, Customer customer)
        {
            try
            {
                using var db = new ApplicationDbContext();

                db.Attach(customer);

                foreach (var surcharge in surcharges)
                {
                    if (surcharge.Id == 0)
                    {
                        surcharge.Customer = customer;
                        db.Surcharges.Add(surcharge);
                    }
                    else
                    {
                        db.Attach(surcharge);
                        db.Entry(surcharge).State = EntityState.Modified;
                    }
                }

                db.SaveChanges();
                // The flags are bound to the view, so they are set on the UI thread; with no
                // Application.Current the update is skipped.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CanSaveSurcharges = false;
                    CanDeleteSurcharges = true;
                    CanCreateSurcharges = false;
                });
                SystemMessageHandler.AddMessage("Zuschläge gespeichert.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error saving surcharges.", x);
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Zuschläge.", false);
            }
        }

        /// <summary>
        /// Same pattern as SaveSurcharges for service prices: Id 0 rows are inserted, the rest
        /// marked Modified, one SaveChanges for all, then the flags for the state with rows are set
        /// on the UI thread.
        /// </summary>
        private void SaveServices(IEnumerable<ServicePrice> servicePrices, Customer customer)
        {
            try
            {
                using var db = new ApplicationDbContext();

                db.Attach(customer);

                foreach (var servicePrice in servicePrices)
                {
                    if (servicePrice.Id == 0)
                    {
                        servicePrice.Customer = customer;
                        db.ServicePrices.Add(servicePrice);
                    }
                    else
                    {
                        db.Attach(servicePrice);
                        db.Entry(servicePrice).State = EntityState.Modified;
                    }
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CanSaveServices = false;
                    CanDeleteServices = true;
                    CanCreateServices = false;
                });
                SystemMessageHandler.AddMessage("Services gespeichert.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error saving services.", x);
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Services.", false);
            }
        }

        /// <summary>
        /// Checks every entry before any context is opened: its Code must occur among the default
        /// custom services. With defaults coded C1 and C2, a list holding C1 and C9 stops at C9
        /// with a message naming it, and nothing is written, not even C1. Only when every code
        /// matches does the insert-or-modify pass run. A null defaults list with a non-empty
        /// customer list throws inside the try and ends in the error message.
        /// </summary>
        private void SaveCustomServices(IEnumerable<CustomServicePrice> customServicePrices,
            IEnumerable<CustomServicePrice> defaultCustomServicePrices, Customer customer)
        {
            try
            {
                foreach (var customServicePrice in customServicePrices)
                {
                    if (defaultCustomServicePrices.FirstOrDefault(x => x.Code == customServicePrice.Code) != null)
                        continue;
                    SystemMessageHandler.AddMessage(
                        $"Der Custom Service {customServicePrice.Code} existiert nicht als Default Custom Service.",
                        true);
                    return;
                }

                using var db = new ApplicationDbContext();

                db.Attach(customer);

                foreach (var customServicePrice in customServicePrices)
                {
                    if (customServicePrice.Id == 0)
                    {
                        customServicePrice.Customer = customer;
                        db.CustomServicePrices.Add(customServicePrice);
                    }
                    else
                    {
                        db.Attach(customServicePrice);
                        db.Entry(customServicePrice).State = EntityState.Modified;
                    }
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CanSaveCustomServices = false;
                    CanDeleteCustomServices = true;
                    CanCreateCustomServices = false;
                });
                SystemMessageHandler.AddMessage("Custom Services gespeichert.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error saving customservices.", x);
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Custom Services.", false);
            }
        }

        /// <summary>
        /// Same code check against the default per-invoice services, then the same insert-or-modify
        /// pass; one unknown code stops the whole save before the database is touched.
        /// </summary>
        private void SaveInvoiceServices(IEnumerable<InvoiceService> invoiceServices,
            IEnumerable<InvoiceService> defaultInvoiceServices, Customer customer)
        {
            try
            {
                foreach (var invoiceService in invoiceServices)
                {
                    if (defaultInvoiceServices.FirstOrDefault(x => x.Code == invoiceService.Code) != null)
                        continue;
                    SystemMessageHandler.AddMessage(
                        $"Der Service pro Rechnung {invoiceService.Code} existiert nicht als Default Service pro Rechnung.",
                        true);
                    return;
                }

                using var db = new ApplicationDbContext();

                db.Attach(customer);

                foreach (var invoiceService in invoiceServices)
                {
                    if (invoiceService.Id == 0)
                    {
                        invoiceService.Customer = customer;
                        db.InvoiceServices.Add(invoiceService);
                    }
                    else
                    {
                        db.Attach(invoiceService);
                        db.Entry(invoiceService).State = EntityState.Modified;
                    }
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CanSaveInvoiceServices = false;
                    CanDeleteInvoiceServices = true;
                    CanCreateInvoiceServices = false;
                });
                SystemMessageHandler.AddMessage("Services pro Rechnung gespeichert.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error saving InvoiceServices.", x);
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Services pro Rechnung.", false);
            }
        }

        /// <summary>
        /// The check compares the customer's existing intermediary prices with customer.Prices as
        /// edited, so lowering a price below an intermediary price of the same weight blocks the
        /// save. For example, an intermediary Zone 2 price of 8 with the customer's Zone 2 price
        /// edited down to 7 stops here with the validator's message. Once the check passes, the
        /// prices are written with the usual insert-or-modify pass.
        /// </summary>
        private void SavePrices(IEnumerable<Price> prices, Customer customer)
        {
            try
            {
                if (!ValidateIntermediaryPrices(customer.IntermediaryPrices, customer.Prices))
                    return;

                using var db = new ApplicationDbContext();

                db.Attach(customer);

                foreach (var price in prices)
                {
                    if (price.Id == 0)
                    {
                        price.Customer = customer;
                        db.Prices.Add(price);
                    }
                    else
                    {
                        db.Attach(price);
                        db.Entry(price).State = EntityState.Modified;
                    }
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CanSavePrices = false;
                    CanDeletePrices = true;
                    CanCreatePrices = false;
                });
                SystemMessageHandler.AddMessage("Preise gespeichert.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error saving prices.", x);
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Preise.", false);
            }
        }

        /// <summary>
        /// The intermediary list is checked against the customer's prices first; a weight with no
        /// customer price or any zone price above the customer's ends the save before a context is
        /// opened.
        /// </summary>
        private void SaveIntermediaryPrices(IEnumerable<IntermediaryPrice> prices, Customer customer)
        {
            try
            {
                if (!ValidateIntermediaryPrices(prices, customer.Prices))
                    return;

                using var db = new ApplicationDbContext();

                db.Attach(customer);

                foreach (var price in prices)
                {
                    if (price.Id == 0)
                    {
                        price.Customer = customer;
                        db.IntermediaryPrices.Add(price);
                    }
                    else
                    {
                        db.Attach(price);
                        db.Entry(price).State = EntityState.Modified;
                    }
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CanSaveIntermediaryPrices = false;
                    CanDeleteIntermediaryPrices = true;
                    CanCreateIntermediaryPrices = false;
                });
                SystemMessageHandler.AddMessage("Vermittlerpreise gespeichert.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error saving intermediary prices.", x);
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Vermittlerpreise.", false);
            }
        }

        /// <summary>
        /// Uses a fresh context without attaching the customer. Surcharges with Id 0 were never
        /// stored, so they are skipped here and only leave the list when it is cleared. Each stored
        /// one has its Customer reference cleared and goes to Remove, which starts tracking it as
        /// Deleted, and one SaveChanges deletes them all. Only after that succeeds are the
        /// customer's list cleared and the flags switched to the empty state on the UI thread; on
        /// failure both stay as they were.
        /// </summary>
        private void DeleteSurcharges(IEnumerable<Surcharge> surcharges, Customer customer)
        {
            try
            {
                using var db = new ApplicationDbContext();

                foreach (var surcharge in surcharges)
                {
                    if (surcharge.Id == 0) continue;
                    surcharge.Customer = null;
                    db.Surcharges.Remove(surcharge);
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    customer.Surcharges.Clear();
                    CanSaveSurcharges = false;
                    CanDeleteSurcharges = false;
                    CanCreateSurcharges = true;
                    SurchargesAreVisible = false;
                });
                SystemMessageHandler.AddMessage("Zuschläge gelöscht.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error deleting surcharges.", x);
                SystemMessageHandler.AddMessage("Fehler beim Löschen der Zuschläge.", false);
            }
        }

        /// <summary>
        /// Same delete pattern for service prices: stored rows are removed in one SaveChanges, then
        /// the list is cleared and the section hidden.
        /// </summary>
        private void DeleteServices(IEnumerable<ServicePrice> servicePrices, Customer customer)
        {
            try
            {
                using var db = new ApplicationDbContext();

                foreach (var servicePrice in servicePrices)
                {
                    if (servicePrice.Id == 0) continue;
                    servicePrice.Customer = null;
                    db.ServicePrices.Remove(servicePrice);
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    customer.ServicePrices.Clear();
                    CanSaveServices = false;
                    CanDeleteServices = false;
                    CanCreateServices = true;
                    ServicePricesAreVisible = false;
                });
                SystemMessageHandler.AddMessage("Services gelöscht.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error deleting services.", x);
                SystemMessageHandler.AddMessage("Fehler beim Löschen der Services.", false);
            }
        }

        /// <summary>
        /// Same delete pattern for custom service prices.
        /// </summary>
        private void DeleteCustomServices(IEnumerable<CustomServicePrice> customServicePrices, Customer customer)
        {
            try
            {
                using var db = new ApplicationDbContext();

                foreach (var customServicePrice in customServicePrices)
                {
                    if (customServicePrice.Id == 0) continue;
                    customServicePrice.Customer = null;
                    db.CustomServicePrices.Remove(customServicePrice);
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    customer.CustomServicePrices.Clear();
                    CanSaveCustomServices = false;
                    CanDeleteCustomServices = false;
                    CanCreateCustomServices = true;
                    CustomServicePricesAreVisible = false;
                });
                SystemMessageHandler.AddMessage("Custom Services gelöscht.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error deleting custom services.", x);
                SystemMessageHandler.AddMessage("Fehler beim Löschen der Custom Services.", false);
            }
        }

        /// <summary>
        /// Same delete pattern for per-invoice services.
        /// </summary>
        private void DeleteInvoiceServices(IEnumerable<InvoiceService> invoiceServices, Customer customer)
        {
            try
            {
                using var db = new ApplicationDbContext();

                foreach (var invoiceSevice in invoiceServices)
                {
                    if (invoiceSevice.Id == 0) continue;
                    invoiceSevice.Customer = null;
                    db.InvoiceServices.Remove(invoiceSevice);
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    customer.InvoiceServices.Clear();
                    CanSaveInvoiceServices = false;
                    CanDeleteInvoiceServices = false;
                    CanCreateInvoiceServices = true;
                    InvoiceServicesAreVisible = false;
                });
                SystemMessageHandler.AddMessage("Services pro Rechnung gelöscht.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error deleting InvoiceServices.", x);
                SystemMessageHandler.AddMessage("Fehler beim Löschen der Services pro Rechnung.", false);
            }
        }

        /// <summary>
        /// Same delete pattern for prices; the customer's intermediary prices are not touched here.
        /// </summary>
        private void DeletePrices(IEnumerable<Price> prices, Customer customer)
        {
            try
            {
                using var db = new ApplicationDbContext();

                foreach (var price in prices)
                {
                    if (price.Id == 0) continue;
                    price.Customer = null;
                    db.Prices.Remove(price);
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    customer.Prices.Clear();
                    CanSavePrices = false;
                    CanDeletePrices = false;
                    CanCreatePrices = true;
                    PricesAreVisible = false;
                });
                SystemMessageHandler.AddMessage("Preise gelöscht.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error deleting prices.", x);
                SystemMessageHandler.AddMessage("Fehler beim Löschen der Preise.", false);
            }
        }

        /// <summary>
        /// Same delete pattern for intermediary prices; the customer's own prices stay.
        /// </summary>
        private void DeleteIntermediaryPrices(IEnumerable<IntermediaryPrice> prices, Customer customer)
        {
            try
            {
                using var db = new ApplicationDbContext();

                foreach (var price in prices)
                {
                    if (price.Id == 0) continue;
                    price.Customer = null;
                    db.IntermediaryPrices.Remove(price);
                }

                db.SaveChanges();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    customer.IntermediaryPrices.Clear();
                    CanSaveIntermediaryPrices = false;
                    CanDeleteIntermediaryPrices = false;
                    CanCreateIntermediaryPrices = true;
                    IntermediaryPricesAreVisible = false;
                });
                SystemMessageHandler.AddMessage("Vermittlerpreise gelöscht.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error deleting intermediary prices.", x);
                SystemMessageHandler.AddMessage("Fehler beim Löschen der Vermittlerpreise.", false);
            }
        }

        /// <summary>
        /// Each query result is enumerated into a new List while the context is open, so later
        /// reads of the Default* properties never touch the disposed context. The properties are
        /// assigned one after another, so a reader during the load can see some filled and others
        /// still null.
        /// </summary>
        internal void GetDefaults()
        {
            using var db = new ApplicationDbContext();

            DefaultPrices = new List<Price>(db.GetDefaultPrices());
            DefaultIntermediaryPrices = new List<IntermediaryPrice>(db.GetDefaultIntermediaryPrices());
            DefaultServices = new List<ServicePrice>(db.GetDefaultServicePrices());
            DefaultCustomServices = new List<CustomServicePrice>(db.GetDefaultCustomServicePrices());
            DefaultInvoiceServices = new List<InvoiceService>(db.GetDefaultInvoiceServices());
            DefaultSurcharges = new List<Surcharge>(db.GetDefaultSurchages());
        }

        /// <summary>
        /// The collection constructor runs the query before the context is disposed. Besides the
        /// load started in the constructor, SearchCustomers calls this from its worker thread, so
        /// the property setter can run off the UI thread.
        /// </summary>
        private void GetIntermediaries()
        {
            using var db = new ApplicationDbContext();
            Intermediaries = new ObservableCollection<Customer>(db.Customers.Where(x => x.IsIntermediary));
        }

        /// <summary>
        /// Returns true when there is nothing to check, that is a null or empty intermediary list.
        /// Otherwise each intermediary price needs a customer price whose Weight matches under
        /// Equals4DigitPrecision, and the first without a match fails. Each matched pair is then
        /// compared zone by zone in the order 2 to 8, A, D and T; an intermediary price may equal
        /// the customer's but not exceed it. The first failure posts a message naming weight and
        /// zone and returns false, so later entries go unchecked.
        /// </summary>
        private bool ValidateIntermediaryPrices(IEnumerable<IntermediaryPrice> intermediaryPrices,
            ICollection<Price> customerPrices)
        {
            if (!intermediaryPrices?.Any() ?? true)
                return true;

            foreach (var intermediaryPrice in intermediaryPrices)
            {
                var customerPrice = customerPrices.FirstOrDefault(x => x.Weight.Equals4DigitPrecision(intermediaryPrice.Weight));
                if (customerPrice == null)
                {
                    SystemMessageHandler.AddMessage(
                        $"Kundenpreis mit dem Gewicht {intermediaryPrice.Weight} nicht gefunden.", true);
                    return false;
                }

                // Example: for a matched weight of 2.5, an intermediary Price_2 of 4.20 against a
                // customer Price_2 of 4.00 fails here, while 4.00 against 4.00 moves on to Zone 3.
                if (intermediaryPrice.Price_2 > customerPrice.Price_2)
                {
                    SystemMessageHandler.AddMessage(
                        $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone 2 kann nicht größer als der Kundenpreis sein.",
                        true);
                    return false;
                }

                if (intermediaryPrice.Price_3 > customerPrice.Price_3)
                {
                    SystemMessageHandler.AddMessage(
                        $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone 3 kann nicht größer als der Kundenpreis sein.",
                        true);
                    return false;
                }

                if (intermediaryPrice.Price_4 > customerPrice.Price_4)
                {
                    SystemMessageHandler.AddMessage(
                        $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone 4 kann nicht größer als der Kundenpreis sein.",
                        true);
                    return false;
                }

                if (intermediaryPrice.Price_5 > customerPrice.Price_5)
                {
                    SystemMessageHandler.AddMessage(
                        $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone 5 kann nicht größer als der Kundenpreis sein.",
                        true);
                    return false;
                }

                if (intermediaryPrice.Price_6 > customerPrice.Price_6)
                {
                    SystemMessageHandler.AddMessage(
                        $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone 6 kann nicht größer als der Kundenpreis sein.",
                        true);
                    return false;
                }

                if (intermediaryPrice.Price_7 > customerPrice.Price_7)
                {
                    SystemMessageHandler.AddMessage(
                        $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone 7 kann nicht größer als der Kundenpreis sein.",
                        true);
                    return false;
                }

                if (intermediaryPrice.Price_8 > customerPrice.Price_8)
                {
                    SystemMessageHandler.AddMessage(
                        $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone 8 kann nicht größer als der Kundenpreis sein.",
                        true);
                    return false;
                }

                if (intermediaryPrice.Price_A > customerPrice.Price_A)
                {
                    SystemMessageHandler.AddMessage(
                        $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone A kann nicht größer als der Kundenpreis sein.",
                        true);
                    return false;
                }

                if (intermediaryPrice.Price_D > customerPrice.Price_D)
                {
                    SystemMessageHandler.AddMessage(
                        $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone D kann nicht größer als der Kundenpreis sein.",
                        true);
                    return false;
                }

                // Zone T is written the other way round: equal or lower goes on to the next
                // intermediary price, higher falls through to the message and false.
                if (intermediaryPrice.Price_T <= customerPrice.Price_T) continue;
                SystemMessageHandler.AddMessage(
                    $"Vermittlerpreis mit dem Gewicht {intermediaryPrice.Weight} in Zone T kann nicht größer als der Kundenpreis sein.",
                    true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called from the SelectedCustomer setter with the new value; a null customer or a null
        /// list counts as empty. Each of the six lists is handled on its own. With rows, the
        /// section is shown and deletable, and neither savable nor creatable. Without rows only its
        /// create flag is set to true; its visible, save and delete flags keep whatever the
        /// previous selection left.
        /// </summary>
        private void UpdateVisibilityFlags(Customer selectedCustomer)
        {
            if (selectedCustomer?.Prices?.Any() ?? false)
            {
                CanDeletePrices = true;
                CanCreatePrices = false;
                CanSavePrices = false;
                PricesAreVisible = true;
            }
            else
            {
                CanCreatePrices = true;
            }

            if (selectedCustomer?.IntermediaryPrices?.Any() ?? false)
            {
                CanDeleteIntermediaryPrices = true;
                CanCreateIntermediaryPrices = false;
                CanSaveIntermediaryPrices = false;
                IntermediaryPricesAreVisible = true;
            }
            else
            {
                CanCreateIntermediaryPrices = true;
            }

            // Services

            if (selectedCustomer?.ServicePrices?.Any() ?? false)
            {
                CanDeleteServices = true;
                CanCreateServices = false;
                CanSaveServices = false;
                ServicePricesAreVisible = true;
            }
            else
            {
                CanCreateServices = true;
            }

            if (selectedCustomer?.CustomServicePrices?.Any() ?? false)
            {
                CanDeleteCustomServices = true;
                CanCreateCustomServices = false;
                CanSaveCustomServices = false;
                CustomServicePricesAreVisible = true;
            }
            else
            {
                CanCreateCustomServices = true;
            }

            if (selectedCustomer?.InvoiceServices?.Any() ?? false)
            {
                CanDeleteInvoiceServices = true;
                CanCreateInvoiceServices = false;
                CanSaveInvoiceServices = false;
                InvoiceServicesAreVisible = true;
            }
            else
            {
                CanCreateInvoiceServices = true;
            }

            // Surcharges

            if (selectedCustomer?.Surcharges?.Any() ?? false)
            {
                CanDeleteSurcharges = true;
                CanCreateSurcharges = false;
                CanSaveSurcharges = false;
                SurchargesAreVisible = true;
            }
            else
            {
                CanCreateSurcharges = true;
            }
        }

        /// <summary>
        /// Runs on the calling thread. The database row is deleted only if a customer with this Id
        /// exists there; a customer created here and never saved is only taken out of Customers.
        /// Clearing SelectedCustomer afterwards runs its setter, which updates the flags, empties
        /// the parcels and refreshes the derived properties. If the database step throws, the
        /// customer stays listed and selected.
        /// </summary>
        private void DeleteCustomer()
        {
            try
            {
                if (SelectedCustomer == null) return;

                using var db = new ApplicationDbContext();

                if (db.Customers.Any(x => x.Id == SelectedCustomer.Id))
                {
                    db.Attach(SelectedCustomer);
                    db.Customers.Remove(SelectedCustomer);
                    db.SaveChanges();
                }

                Customers.Remove(SelectedCustomer);
                SelectedCustomer = null;
                CustomerDetailsAreChanged = false;
                SystemMessageHandler.AddMessage("Kunde gelöscht.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error deleting customer", x);
                SystemMessageHandler.AddMessage("Fehler beim Löschen des Kunden.", true);
            }
        }

        /// <summary>
        /// Selecting the new customer first runs the setter, so every list counts as empty and each
        /// create flag is set. It is then added to Customers so the grid shows it, and marked
        /// changed until saved; SaveCustomer assigns its Id.
        /// </summary>
        private void CreateCustomer()
        {
            SelectedCustomer = new Customer();
            Customers.Add(SelectedCustomer);
            CustomerDetailsAreChanged = true;
        }

        /// <summary>
        /// Runs on a worker thread. Returns quietly with no customer and with a message when
        /// ValidateCustomer fails. A non-null Id is treated as a stored customer, attached and
        /// marked Modified. A null Id means a new customer, whose Id is built from Depot followed
        /// by CustomerNumber, so Depot AB and number 17 give AB17, before it is added.
        /// </summary>
        private void SaveCustomer(Customer selectedCustomer)
        {
            try
            {
                if (selectedCustomer == null) return;
                var valid = ValidateCustomer(selectedCustomer);
                if (!valid)
                {
                    SystemMessageHandler.AddMessage(
                        "Die Felder Kundennummer, Depot und Vor- oder Nachname müssen befüllt sein.", true);
                    return;
                }

                using var db = new ApplicationDbContext();

                if (selectedCustomer.Id != null)
                {
                    db.Attach(selectedCustomer);
                    db.Entry(selectedCustomer).State = EntityState.Modified;
                }
                else
                {
                    selectedCustomer.Id = $"{selectedCustomer.Depot}{selectedCustomer.CustomerNumber}";
                    db.Customers.Add(selectedCustomer);
                }

                // Each child list is replaced by an empty collection when null so the loops can
                // run. Rows with Id 0 or below are added, all others attached as Modified, and
                // every row is then pointed at this customer. Only prices, service prices, custom
                // service prices and surcharges are walked here; intermediary prices and
                // per-invoice services are saved by their own commands.
                selectedCustomer.Prices ??= new ObservableCollection<Price>();
                foreach (var price in selectedCustomer.Prices)
                {
                    if (price.Id <= 0)
                    {
                        db.Prices.Add(price);
                    }
                    else
                    {
                        db.Attach(price);
                        db.Entry(price).State = EntityState.Modified;
                    }

                    price.Customer = selectedCustomer;
                }

                selectedCustomer.ServicePrices ??= new ObservableCollection<ServicePrice>();
                foreach (var servicePrice in selectedCustomer.ServicePrices)
                {
                    if (servicePrice.Id <= 0)
                    {
                        db.ServicePrices.Add(servicePrice);
                    }
                    else
                    {
                        db.Attach(servicePrice);
                        db.Entry(servicePrice).State = EntityState.Modified;
                    }

                    servicePrice.Customer = selectedCustomer;
                }

                selectedCustomer.CustomServicePrices ??= new ObservableCollection<CustomServicePrice>();
                foreach (var customServicePrice in selectedCustomer.CustomServicePrices)
                {
                    if (customServicePrice.Id <= 0)
                    {
                        db.CustomServicePrices.Add(customServicePrice);
                    }
                    else
                    {
                        db.Attach(customServicePrice);
                        db.Entry(customServicePrice).State = EntityState.Modified;
                    }

                    customServicePrice.Customer = selectedCustomer;
                }

                selectedCustomer.Surcharges ??= new ObservableCollection<Surcharge>();
                foreach (var surcharge in selectedCustomer.Surcharges)
                {
                    if (surcharge.Id <= 0)
                    {
                        db.Surcharges.Add(surcharge);
                    }
                    else
                    {
                        db.Attach(surcharge);
                        db.Entry(surcharge).State = EntityState.Modified;
                    }

                    surcharge.Customer = selectedCustomer;
                }

                // Marks the Intermediary navigation as modified so the customer's link to its
                // intermediary is part of the update.
                db.Entry(selectedCustomer).Reference(e => e.Intermediary).IsModified = true;

                db.SaveChanges();

                // A newly saved intermediary is added to Intermediaries on the UI thread so it can
                // be picked at once; the Id lookup keeps a customer that is already listed from
                // being added twice.
                if (selectedCustomer.IsIntermediary &&
                    Intermediaries?.FirstOrDefault(x => x?.Id == selectedCustomer.Id) == null)
                    Application.Current?.Dispatcher.Invoke(() => { Intermediaries.Add(selectedCustomer); });

                CustomerDetailsAreChanged = false;
                SystemMessageHandler.AddMessage($"Kunde {selectedCustomer.Name} gespeichert.", false);
            }
            catch (Exception x)
            {
                _logger.LogCritical("Error saving {customer}", selectedCustomer, x);
                SystemMessageHandler.AddMessage("Fehler beim Speichern von Kunde " + selectedCustomer?.Name + ".", true);
            }
        }

        /// <summary>
        /// Runs on a worker thread. The result list is cleared on the UI thread and Intermediaries
        /// reloaded before either search path starts. When IdentityFilter gives an Identifier, one
        /// customer is fetched by Id using its Filter value, its relations are loaded, and it
        /// becomes the only result; no match leaves the list empty.
        /// </summary>
        private void SearchCustomers(string filter)
        {
            Application.Current?.Dispatcher.Invoke(() => { Customers.Clear(); });
            GetIntermediaries();
            using var db = new ApplicationDbContext();
            var idFilter = new IdentityFilter(filter);
            if (idFilter.Identifier != null)
            {
                var customer = db.Customers.SingleOrDefault(x => x.Id == idFilter.Filter);
                if (customer == null) return;

                LoadCustomerRelations(db, customer);
                db.Entry(customer!).Reference(x => x!.Intermediary).Load();
                
                Application.Current?.Dispatcher.Invoke(() =>
                    {
                        Customers.Add(customer);
                        OnPropertyChanged("SearchResultGridIsVisible");
                    });

                return;
            }

            // Candidates are the public readable instance properties of Customer without index
            // parameters, since GetValue on an indexer would need arguments. A customer matches
            // when any property's ToString contains the filter ignoring case; an empty or null
            // filter matches every customer. For example, the filter ber matches a property whose
            // text is Berlin.
            var propertySearchValues = typeof(Customer).GetProperties(
                    BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.CanRead && x.GetIndexParameters().Length == 0).ToList();

            var count = db.Customers.Count();
            var i = 0;
            foreach (var customer in db.Customers)
            {
                // Iterate through properties and check for text
                foreach (var propertyInfo in propertySearchValues.Where(propertyInfo =>
                             string.IsNullOrEmpty(filter) ||
                             propertyInfo.GetValue(customer)?.ToString()?.Contains(filter,
                                 StringComparison.OrdinalIgnoreCase) == true))
                {
                    // Relations are loaded only for matches, and the break after the first
                    // matching property adds each customer at most once.
                    LoadCustomerRelations(db, customer);
                    Application.Current?.Dispatcher.Invoke(() => { Customers.Add(customer); });
                    OnPropertyChanged("SearchResultGridIsVisible");
                    break;
                }

                // Progress counts every scanned customer, matched or not: with 3 customers it goes
                // 0.33, 0.67, 1. With no customers the loop never runs, so the division by a zero
                // count never happens.
                i++;
                var progress = Math.Round((double)i / count, 2);
                Application.Current?.Dispatcher.Invoke(() => { Progress = progress; });
            }
        }

        /// <summary>
        /// Explicitly loads what the page reads for one customer: invoices with their parcels for
        /// the invoice lists and CanDeleteCustomer, uninvoiced parcels, the six price and service
        /// lists for UpdateVisibilityFlags, the intermediary and the Customers collection. The
        /// customer must be tracked by db, as it is when it came from a query on that same context.
        /// </summary>
        private static void LoadCustomerRelations(ApplicationDbContext db, Customer customer)
        {
            db.Entry(customer).Collection(x => x.Invoices).Query().Include(x => x.Parcels).Load();
            db.Entry(customer).Collection(x => x.NotInvoicedParcels).Load();
            db.Entry(customer).Collection(x => x.Prices).Load();
            db.Entry(customer).Collection(x => x.IntermediaryPrices).Load();
            db.Entry(customer).Collection(x => x.ServicePrices).Load();
            db.Entry(customer).Collection(x => x.CustomServicePrices).Load();
            db.Entry(customer).Collection(x => x.InvoiceServices).Load();
            db.Entry(customer).Collection(x => x.Surcharges).Load();
            db.Entry(customer).Reference(x => x.Intermediary).Load();
            db.Entry(customer).Collection(x => x.Customers).Load();
        }

        /// <summary>
        /// A customer with a non-empty Id passes without further checks. A new one needs a Depot, a
        /// CustomerNumber other than 0, and a first or last name. It also fails when it is marked
        /// as an intermediary and has an intermediary itself; SaveCustomer then shows the same
        /// message as for the missing fields.
        /// </summary>
        private bool ValidateCustomer(Customer customer)
        {
            // Existing customer?
            if (!string.IsNullOrEmpty(customer.Id)) return true;

            if (string.IsNullOrEmpty(customer.Depot)) return false;

            if (customer.CustomerNumber == 0) return false;

            if (string.IsNullOrEmpty(customer.FirstName) &&
                string.IsNullOrEmpty(customer.LastName)) return false;

            if (customer.IsIntermediary && customer.Intermediary != null) return false;

            return true;
        }

        /// <summary>
        /// Backs CanDeleteCustomer. No customer gives false; Invoices and NotInvoicedParcels both
        /// null give true; any invoice or uninvoiced parcel gives false. So a customer with one
        /// unpaid invoice cannot be deleted, while one with two empty collections can.
        /// </summary>
        private static bool ValidateCustomerRelations(Customer customer)
        {
            if (customer == null) return false;

            if ((customer.NotInvoicedParcels == null)
                && (customer.Invoices == null))
                return true;

            if ((customer.NotInvoicedParcels?.Any() ?? false)
                || (customer.Invoices?.Any() ?? false))
                return false;

            return true;
        }

        /// <summary>
        /// Queries on a worker thread with a fresh context, including invoices with their parcels
        /// and the uninvoiced parcels, and merges them into one list: invoiced parcels first, then
        /// uninvoiced ones. The result replaces SelectedCustomerParcels on the UI thread, which
        /// also refreshes SelectedCustomerInvoicedParcels. As async void it cannot be awaited, so
        /// callers continue before the parcels arrive.
        /// </summary>
        public async void LoadSelectedCustomerParcels(string customerId)
        {
            // A customer with no Id, such as one just created, has no parcels to load, so the
            // previous customer's parcels are cleared.
            if (string.IsNullOrEmpty(customerId))
            {
                SelectedCustomerParcels = new ObservableCollection<Parcel>();
                return;
            }

            await Task.Run(() =>
            {
                using var db = new ApplicationDbContext();
                var customer = db.Customers
                    .Include(x => x.NotInvoicedParcels)
                    .Include(x => x.Invoices)
                    .ThenInclude(p => p.Parcels)
                    .SingleOrDefault(x => x.Id == customerId);
                // When no customer has this Id, the previous parcels stay in place.
                if (customer == null) return;
                var invoiceParcels = customer.Invoices.SelectMany(x => x.Parcels).ToList();
                invoiceParcels.AddRange(customer.NotInvoicedParcels);

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    SelectedCustomerParcels = new ObservableCollection<Parcel>(invoiceParcels);
                });
            });
        }
    }
}
