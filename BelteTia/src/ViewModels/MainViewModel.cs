/*
 * Holds the application's top-level state: the page view models, the navigation menu width and the
 * shared message list, plus the commands the main window binds to. The constructor creates each
 * page view model with itself as owner, so the pages can reach each other through it. Page
 * switching goes through ActivatePage. It hides every page found in the main window's "Pages"
 * panel, marks the chosen one visible and starts that page's own data load. ActivatePageAndSearch
 * first sets and runs a search filter on the target page. EnsureCataloguesInitialized seeds the
 * database with a "default" customer and its catalogues when none exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;
using BelteTia.ViewModels.CustomerViewModels;
using BelteTia.ViewModels.SettingsViewModels;
using Microsoft.Extensions.Logging;
using Panel = System.Windows.Controls.Panel;
using LoggerFactory = BelteTia.Utilities.LoggerFactory;

namespace BelteTia.ViewModels {
  public class MainViewModel : BaseViewModel {
    private readonly ILogger _logger = LoggerFactory.Instance.CreateLogger(nameof(MainViewModel));

    #region Properties

    public static string Title { get; } = "Sample Freight Invoices";

    public static string Version => ApplicationSettings.ProgramVersion.ToString();

    /// <summary>
    /// Width of the navigation menu. It starts at 250 and ToggleNavigationMenuCommand switches it
    /// between 79 and 200.
    /// </summary>
    public int MenuSize {
      get => _menuSize;
      set => RaisePropertyChanged(ref _menuSize, value);
    }

    /// <summary>
    /// Arrow text for the menu toggle: "&lt;&lt;" while the menu is wide, "&gt;&gt;" while
    /// collapsed.
    /// </summary>
    public string ToggleIndicator {
      get => _toggleIndicator;
      set => RaisePropertyChanged(ref _toggleIndicator, value);
    }

    public ImportViewModel ImportViewModel {
      get => _importViewModel;
      set => RaisePropertyChanged(ref _importViewModel, value);
    }

    public InvoicesViewModel InvoicesViewModel {
      get => _invoicesViewModel;
      set => RaisePropertyChanged(ref _invoicesViewModel, value);
    }

    public PricesViewModel PricesViewModel {
      get => _pricesViewModel;
      set => RaisePropertyChanged(ref _pricesViewModel, value);
    }

    public LogViewModel LogViewModel {
      get => _logViewModel;
      set => RaisePropertyChanged(ref _logViewModel, value);
    }

    public SettingsViewModel SettingsViewModel {
      get => _settingsViewModel;
      set => RaisePropertyChanged(ref _settingsViewModel, value);
    }

    public ParcelsViewModel ParcelsViewModel {
      get => _parcelsViewModel;
      set => RaisePropertyChanged(ref _parcelsViewModel, value);
    }

    public CustomerViewModel CustomerViewModel {
      get => _customerViewModel;
      set => RaisePropertyChanged(ref _customerViewModel, value);
    }

    #endregion

    /// <summary>
    /// Exposes SystemMessageHandler's single message collection, so every binding sees the same
    /// list; CloseMessageCommand removes entries from it.
    /// </summary>
    public static ObservableCollection<Message> Messages => SystemMessageHandler.Instance.Messages;

    #region Private Fields

    private int _menuSize = 250;
    private string _toggleIndicator = "<<";
    private ImportViewModel _importViewModel;
    private InvoicesViewModel _invoicesViewModel;
    private PricesViewModel _pricesViewModel;
    private LogViewModel _logViewModel;
    private SettingsViewModel _settingsViewModel;
    private ParcelsViewModel _parcelsViewModel;
    private CustomerViewModel _customerViewModel;
    #endregion

    #region commands

    /// <summary>
    /// Expects a PageViewModel as parameter; any other value only hides all pages.
    /// </summary>
    public ICommand ActivatePageCommand { get; set; }

    public ICommand ToggleNavigationMenuCommand { get; set; }

    public ICommand CloseMessageCommand { get; set; }
    #endregion

    #region Constructors

    /// <summary>
    /// Every page gets this instance as its Mvm, which its GoTo commands use to call back into
    /// ActivatePageAndSearch.
    /// </summary>
    public MainViewModel() {
      ImportViewModel = new ImportViewModel(this) { Title = "Import" };
      CustomerViewModel = new CustomerViewModel(this) { Title = "Kunden" };
      InvoicesViewModel = new InvoicesViewModel(this) { Title = "Rechnungen" };
      PricesViewModel = new PricesViewModel(this) { Title = "Preise" };
      LogViewModel = new LogViewModel(this) { Title = "Log" };
      SettingsViewModel = new SettingsViewModel(this) { Title = "Einstellungen" };
      ParcelsViewModel = new ParcelsViewModel(this) { Title = "Pakete" };
      ActivatePageCommand = new CommandParam(param => ActivatePage(param));
      CloseMessageCommand = new CommandParam(param => CloseMessage(param));
      // Any width above 79 counts as expanded. From the initial 250, the first toggle collapses to
      // 79 and the next expands to 200, not back to 250.
      ToggleNavigationMenuCommand = new Command(() => {
                                                  if (MenuSize > 79) {
                                                    MenuSize = 79;
                                                    ToggleIndicator = ">>";
                                                  } else {
                                                    MenuSize = 200;
                                                    ToggleIndicator = "<<";
                                                  }
                                                });
    }

    /// <summary>
    /// Hides all pages before checking the parameter, so a non-page parameter leaves every page
    /// hidden. After showing the chosen page it starts the page-specific load: invoices fetch
    /// not-invoiced parcels, customers their defaults, parcels their default custom services.
    /// </summary>
    private static void ActivatePage(object param) {
      try {
        HideAllPages();
        if (param is not PageViewModel pvm) return;
        pvm.PageIsVisible = true;
        if (pvm is InvoicesViewModel invoiceViewModel) {
          invoiceViewModel.GetAllNotInvoicedParcels();
        }
        if (pvm is CustomerViewModel customerViewModel) {
          customerViewModel.GetDefaults();
        }
        if (pvm is ParcelsViewModel parcelsViewModel) {
          parcelsViewModel.GetDefaultCustomServices();
        }
      } catch (Exception e) {
        LoggerFactory.Instance.CreateLogger("ActivatePage")
                     .LogError(e, "Error activating Page {param}", param);
        // Rethrows after logging the parameter, so the failure still reaches the command's caller.
        throw;
      }
    }

    /// <summary>
    /// Sets the filter and runs the page's search before showing it; for example, GoToInvoice
    /// passes "invoiceId::42" with InvoicesViewModel. Pages without a branch here are activated
    /// without a search.
    /// </summary>
    public void ActivatePageAndSearch(PageViewModel pvm, string filter) {
      if (pvm is ParcelsViewModel parcelsViewModel) {
        parcelsViewModel.Filter = filter;
        parcelsViewModel.SearchParcelsCommand.Execute(null);
      }
      if (pvm is InvoicesViewModel invoicesViewModel) {
        invoicesViewModel.Filter = filter;
        invoicesViewModel.SearchInvoicesCommand.Execute(null);
      }
      if (pvm is CustomerViewModel customerViewModel) {
        customerViewModel.Filter = filter;
        customerViewModel.SearchCustomersCommand.Execute(null);
      }
      ActivatePage(pvm);
    }


    private static void HideAllPages() {
      // Assumes the main window holds a Panel named "Pages". If Application.Current, MainWindow or
      // that element is missing, the result is null and reading Children throws.
      var pages = ((Panel)Application.Current?.MainWindow?.FindName("Pages"))!.Children;
      foreach (var page in pages) {
        // Each child must have a PageViewModel as DataContext; any other DataContext gives null
        // and the assignment below throws.
        var pageViewModel = ((FrameworkElement)page).DataContext as PageViewModel;
        pageViewModel!.PageIsVisible = false;
      }
    }
    #endregion

    #region Messaging

    /// <summary>
    /// Parameters that are not a Message are ignored.
    /// </summary>
    private static void CloseMessage(object param) {
      var message = param as Message;
      if (message != null) SystemMessageHandler.RemoveMessage(message);
    }
    #endregion


    #region ensure Catalogues are there

    #region other

    /// <summary>
    /// Ensure that we always have at least one Customer "default" that contains lists of ALl relevant Services and Prices
    /// </summary>
    /// <returns>if everything worked correctly</returns>
    internal static bool EnsureCataloguesInitialized() {
      // Refreshes the software URLs on every call, before any database check. Both paths return
      // true; database errors surface as exceptions, not as a false result.
      SettingsViewModel.UpdateSoftwareUrls();
      using ApplicationDbContext db = new();
      // Find looks up by primary key, so the default customer is the one whose Id is "default".
      var defaultCustomer = db.Customers.Find("default");
      // Existing catalogue: only the "KlimaProtect" surcharge is added, and only if no surcharge
      // of that name exists for any customer; nothing else is re-seeded.
      if (defaultCustomer != null) {
        var klimaSurcharge = db.Surcharges.FirstOrDefault(x => x.Name == "KlimaProtect");
        if (klimaSurcharge == null) {
          db.Surcharges.Add(new Surcharge {
                                            Name = "KlimaProtect",
                                            Amount = 0m,
                                            Customer = defaultCustomer
                                          });
        }
        // Saves even when nothing was added.
        db.SaveChanges();
        return true;
      }
      // First run: builds the default customer with empty collections, which the loops below fill.
      defaultCustomer = new Customer {
                                       Id = "default",
                                       ServicePrices = new ObservableCollection<ServicePrice>(),
                                       CustomServicePrices = new ObservableCollection<CustomServicePrice>(),
                                       Prices = new ObservableCollection<Price>(),
                                       IntermediaryPrices = new ObservableCollection<IntermediaryPrice>(),
                                       Surcharges = new ObservableCollection<Surcharge>()
                                     };
      // Creates the tenant named in BaseSettings if missing; SingleOrDefault throws if several
      // tenants share that name.
      var tenant = db.Tenants.SingleOrDefault(x => x.Name == BaseSettings.TenantName);
      if (tenant == null)
        db.Tenants.Add(new Tenant { Name        = BaseSettings.TenantName, LastInvoiceNumber = 0,
                                      Customers = new HashSet<Customer>()
                                  });
      // Countries are seeded only when the table is empty.
      if (!db.Countries.Any()) db.Countries.AddRange(SettingsViewModel.GenerateCountries());
      // Each generated item is added both to the customer's collection and to its DbSet.
      foreach (var price in PricesViewModel.GenerateDefaultPrices(defaultCustomer)) {
        defaultCustomer.Prices.Add(price);
        db.Prices.Add(price);
      }
      foreach (var intermediaryPrice in
               PricesViewModel.GenerateDefaultIntermediaryPrices(defaultCustomer)) {
        defaultCustomer.IntermediaryPrices.Add(intermediaryPrice);
        db.IntermediaryPrices.Add(intermediaryPrice);
      }
      foreach (var servicePrice in PricesViewModel.GenerateServicePrices(defaultCustomer)) {
        defaultCustomer.ServicePrices.Add(servicePrice);
        db.ServicePrices.Add(servicePrice);
      }
      foreach (var surcharge in PricesViewModel.GenerateSurcharges(defaultCustomer)) {
        defaultCustomer.Surcharges.Add(surcharge);
        db.Surcharges.Add(surcharge);
      }
      db.Customers.Add(defaultCustomer);
      // This single save writes the tenant, countries, customer and all generated catalogue
      // entries together.
      db.SaveChanges();
      return true;
    }
    #endregion

    #endregion
  }
}
