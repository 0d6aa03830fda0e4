/*
 * Drives an import page that reads three kinds of CSV files (GLS parcel records, customer prices
 * and customers) into observable collections and then writes them to the database through
 * ApplicationDbContext. Each workflow has two steps: an open-file command parses the file on a
 * background task, and a separate import command persists the parsed list later. Parsing and
 * importing run off the UI thread, so changes to bound collections and flags are marshalled
 * through the WPF dispatcher, and Progress is reported as a fraction from 0 to 1. Parcel parsing
 * also sorts out parcels without a customer, with missing service prices or with zero weight, and
 * CanImport only turns true when the first two groups are empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;
using BelteTia.Utilities.Converter;
using BelteTia.ViewModels.csv;
using FileHelpers;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Utilities;
using Utilities.File;
using Command = BelteTia.Utilities.Command;
using LoggerFactory = BelteTia.Utilities.LoggerFactory;

namespace BelteTia.ViewModels;

public class ImportViewModel : PageViewModel
{
    private readonly ILogger _logger = LoggerFactory.Instance.CreateLogger("ImportViewModel");

    /// <summary>
    /// Code page 1252 is used for the older GLS parcel format and for the prices and customers
    /// files, and it is resolved once when the class is initialised.
    /// </summary>
    private static readonly Encoding Encoding1252 = Encoding.GetEncoding(1252);

    private double _progress;
    private bool _importGridIsVisible;
    private bool _canImport;
    private bool _parcelsWithoutCustomersGridIsVisible;
    private bool _missingServicesGridIsVisible;
    private bool _zeroWeightParcelsGridIsVisible;

#pragma warning disable CS1591
    /// <summary>
    /// These factories are internal and assignable, so other code in the assembly can swap the CSV
    /// engines, database context and line counter; only ParseCsv goes through them, while the other
    /// parse and import methods create their engines and contexts directly.
    /// </summary>
    internal Func<IFileHelperAsyncEngine<GlsData>> GetGlsDataEngine = () => new FileHelperAsyncEngine<GlsData>(Encoding1252);
    /// <summary>
    /// The newer parcel format is read as UTF-8 and the older one as Windows-1252.
    /// </summary>
    internal Func<IFileHelperAsyncEngine<GlsDataV2>> GetGlsDataV2Engine = () => new FileHelperAsyncEngine<GlsDataV2>(Encoding.UTF8);
    internal Func<ApplicationDbContext> GetApplicationDbContext = () => new ApplicationDbContext();
    internal Func<ILineCounterReader> GetLineCounterReader = () => new LineCounterReader();
#pragma warning restore CS1591

    private ObservableCollection<Parcel> _missingServices;

    private ObservableCollection<Parcel> _zeroWeightParcels;

    /// <summary>
    /// Gets or sets the progress.
    /// </summary>
    public double Progress
    {
        get => _progress;
        set => RaisePropertyChanged(ref _progress, value);
    }

    /// <summary>
    /// Gets or sets the if Import grid is visible.
    /// </summary>
    public bool ImportGridIsVisible
    {
        // The import grid counts as hidden whenever the parcels-without-customers grid is shown,
        // whatever the stored flag says; that is why the setters of that grid and of the
        // missing-services grid also raise a change notice for this property.
        get => _importGridIsVisible && !ParcelsWithoutCustomersGridIsVisible;
        set => RaisePropertyChanged(ref _importGridIsVisible, value);
    }

    /// <summary>
    /// Gets or sets data if all conditions to import a parcel are met.
    /// </summary>
    public bool CanImport
    {
        get => _canImport;
        set => RaisePropertyChanged(ref _canImport, value);
    }

    /// <summary>
    /// Gets or sets if grid for parcels without customer is visible.
    /// </summary>
    public bool ParcelsWithoutCustomersGridIsVisible
    {
        get => _parcelsWithoutCustomersGridIsVisible;
        set
        {
            RaisePropertyChanged(ref _parcelsWithoutCustomersGridIsVisible, value);

            // The getter of ImportGridIsVisible depends on this flag, so bindings must be told to
            // reread it.
            OnPropertyChanged(nameof(ImportGridIsVisible));
        }
    }

    /// <summary>
    /// Gets or sets if the grid for parcels with missing services is visible.
    /// </summary>
    public bool MissingServicesGridIsVisible
    {
        get => _missingServicesGridIsVisible;
        set
        {
            RaisePropertyChanged(ref _missingServicesGridIsVisible, value);

            OnPropertyChanged(nameof(ImportGridIsVisible));
        }
    }

    /// <summary>
    /// Gets or sets if the grid for parcels with weight 0 is visible.
    /// </summary>
    public bool ZeroWeightParcelsGridIsVisible
    {
        get => _zeroWeightParcelsGridIsVisible;
        set => RaisePropertyChanged(ref _zeroWeightParcelsGridIsVisible, value);
    }


    /// <summary>
    /// Mirrors ParcelsWithoutCustomers for duplicate checks, giving a hash lookup instead of a
    /// linear Contains on the observable collection; deduplication depends on Parcel's equality and
    /// hash code, and ParseCsv clears both collections together.
    /// </summary>
    private HashSet<Parcel> ParcelsWithoutCustomersHashSet { get; } = new();

    /// <summary>
    /// Gets or sets parcels without a customer assigned.
    /// </summary>
    public ObservableCollection<Parcel> ParcelsWithoutCustomers { get; set; }

    /// <summary>
    /// Gets or sets parcels to import.
    /// </summary>
    public ObservableCollection<Parcel> Parcels { get; set; }

    /// <summary>
    /// Gets or sets parcels with missing services.
    /// </summary>
    public ObservableCollection<Parcel> MissingServices
    {
        get => _missingServices;
        set => RaisePropertyChanged(ref _missingServices, value);
    }

    /// <summary>
    /// Gets or sets parcels with weight 0.
    /// </summary>
    public ObservableCollection<Parcel> ZeroWeightParcels
    {
        get => _zeroWeightParcels;
        set => RaisePropertyChanged(ref _zeroWeightParcels, value);
    }

    /// <summary>
    /// Gets or sets the command to open a Gls csv file.
    /// </summary>
    public ICommand OpenFileCommand { get; set; }

    /// <summary>
    /// Gets or sets the command to import Gls data to the database.
    /// </summary>
    public ICommand ImportRecordsCommand { get; set; }

    /// <summary>
    /// Starts from the configured path; if that file exists, PricesOpenFileCommand parses it
    /// without showing a dialog.
    /// </summary>
    private string _pricesCsvPath = ApplicationSettings.InitialCustomerPricesImportCsvPath;

    /// <summary>
    /// Gets or sets the path to the customer prices csv.
    /// </summary>
    public string PricesCsvPath
    {
        get => _pricesCsvPath;
        set => RaisePropertyChanged(ref _pricesCsvPath, value);
    }

    private string _customerCsvPath = ApplicationSettings.InitialCustomerImportCsvPath;

    /// <summary>
    /// Gets or sets the path to the customer csv.
    /// </summary>
    public string CustomerCsvPath
    {
        get => _customerCsvPath;
        set => RaisePropertyChanged(ref _customerCsvPath, value);
    }

    private ObservableCollection<Price> _prices;

    /// <summary>
    /// Gets or sets the prices.
    /// </summary>
    public ObservableCollection<Price> Prices
    {
        get => _prices;
        set => RaisePropertyChanged(ref _prices, value);
    }

    private ObservableCollection<IntermediaryPrice> _intermedaryPrices;

    /// <summary>
    /// Gets or sets the intermediatry prices.
    /// </summary>
    public ObservableCollection<IntermediaryPrice> IntermediaryPrices
    {
        get => _intermedaryPrices;
        set => RaisePropertyChanged(ref _intermedaryPrices, value);
    }


    /// <summary>
    /// Gets or sets the command to open a Gls customer prices csv file.
    /// </summary>
    public ICommand PricesOpenFileCommand { get; set; }

    /// <summary>
    /// Gets or sets the command to import customer prices to the database.
    /// </summary>
    public ICommand ImportPricesCommand { get; set; }

    /// <summary>
    /// Gets or sets the customers.
    /// </summary>
    public ObservableCollection<Customer> Customers { get; set; }

    /// <summary>
    /// Gets or sets the command to open a Gls customers csv file.
    /// </summary>
    public ICommand CustomerOpenFileCommand { get; set; }

    /// <summary>
    /// Gets or sets the command to import customers to the database.
    /// </summary>
    public ICommand ImportCustomersCommand { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImportViewModel" /> class.
    /// </summary>
    /// <param name="mvm">references the main view model.</param>
    public ImportViewModel(MainViewModel mvm) : base(mvm)
    {
        Parcels = new ObservableCollection<Parcel>();

        Prices = new();

        IntermediaryPrices = new();

        Customers = new();

        ParcelsWithoutCustomers = new ObservableCollection<Parcel>();

        MissingServices = new ObservableCollection<Parcel>();

        ZeroWeightParcels = new ObservableCollection<Parcel>();

        OpenFileCommand = new Command(async () =>
        {
            // Unlike the price and customer commands, the parcel command always asks for a file.
            var openFileDialog = new OpenFileDialog {Filter = "GLS csv (*.csv) | *.csv"};
            if(openFileDialog.ShowDialog() != true)
                return;

            string csvPath = openFileDialog.FileName;
            
            // Parsing runs on a thread-pool task to keep the UI responsive; ParseCsv marshals its
            // collection changes back to the dispatcher.
            await Task.Run(() => ParseCsv(csvPath));
        });

        ImportRecordsCommand = new Command(async void () =>
        {
            // A ToList snapshot is passed because ImportParcels enumerates its argument several
            // times and finally clears Parcels on the UI thread.
            await Task.Run(() => ImportParcels(Parcels.ToList()));
        });

        PricesOpenFileCommand = new Command(async void () =>
        {
            // The dialog is only shown when the remembered path no longer points at a file; a
            // chosen file becomes the new PricesCsvPath, so later clicks reuse it without asking.
            if(!File.Exists(PricesCsvPath))
            {
                var openFileDialog = new OpenFileDialog {Filter = "Customer_Prices csv (*.csv) | *.csv"};
                if(openFileDialog.ShowDialog() != true)
                    return;

                PricesCsvPath = openFileDialog.FileName;
            }

            await Task.Run(() => ParsePricesCsv(PricesCsvPath));
        });

        CustomerOpenFileCommand = new Command(async () =>
        {
            if(!File.Exists(CustomerCsvPath))
            {
                var openFileDialog = new OpenFileDialog {Filter = "Customers csv (*.csv) | *.csv"};
                if(openFileDialog.ShowDialog() != true)
                    return;

                CustomerCsvPath = openFileDialog.FileName;
            }

            await Task.Run(() => ParseCustomersCsv(CustomerCsvPath));
        });

        // CanImportPrices is the command's can-execute check; ParsePricesCsv calls
        // CommandManager.InvalidateRequerySuggested at its end so WPF re-evaluates it.
        ImportPricesCommand = new Command(async () =>
        {
            await Task.Run(ImportPrices);
        }, CanImportPrices);


        ImportCustomersCommand = new Command(async void () =>
        {
            // Customers is snapshotted here, and ImportCustomers takes its progress total from
            // Customers.Count, which matches the snapshot at call time.
            await Task.Run(() => ImportCustomers(Customers.ToList()));
        });
    }

    #region Parcels

    /// <summary>
    /// Imports parcels to the database.
    /// </summary>
    /// <param name="parcels">are the parcels to import.</param>
    public void ImportParcels(IEnumerable<Parcel> parcels)
    {
        // All parcels are added to one context and saved by a single SaveChanges after the loop,
        // so an unknown customer key aborts the whole run before anything is written.
        try
        {
            var count     = parcels.Count();
            double iteration = 0;

            using var db = new ApplicationDbContext();
            
            foreach(Parcel p in parcels)
            {
                iteration++;
                // Progress is rounded to two decimals; with 4 parcels the values go 0.25, 0.5,
                // 0.75 and 1.
                var progress = Math.Round(iteration / count, 2);
                
                // Application.Current is null outside a running WPF application; then the UI
                // updates are skipped while the import itself still runs.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Progress = progress;
                });
                
                Customer? customer = db.Customers.Find(p.CustomerKey);

                if(customer == null)
                {
                    SystemMessageHandler.AddMessage($"Kunde mit Id {p.CustomerKey} nicht gefunden", true);
                    _logger.LogInformation("Import canceled. {CustomerId} not found", p.CustomerKey);

                    // Returning here leaves Parcels, the grid and Progress as they are, and the
                    // context is disposed with its pending additions unsaved.
                    return;
                }

                // Linking the parcel to the tracked customer and to its NotInvoicedParcels lets
                // the context store the relationship; the collection is created on demand when the
                // customer has none loaded.
                p.Customer = customer;
                customer.NotInvoicedParcels ??= new ObservableCollection<Parcel>();
                customer.NotInvoicedParcels.Add(p);
                
                // The parcel's services are added explicitly alongside the parcel itself.
                db.ParcelServices.AddRange(p.ParcelServices);
                db.Parcels.Add(p);
            }

            db.SaveChanges();
            _logger.LogInformation("Imported {ParcelsCount} to database", parcels.Count());
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Parcels.Clear();
                ImportGridIsVisible = false;
                Progress            = 0;
            });

            SystemMessageHandler.AddMessage($"Import von {count} Paketen erfolgreich", false);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Error importing {ParcelsCount} parcels", parcels.Count());

            // The exception is rethrown after logging, so it surfaces through the awaiting command
            // rather than as a user message.
            throw;
        }
    }

    /// <summary>
    /// Parses the csv at the passed path.
    /// </summary>
    /// <param name="csvPath">are the path to the csv.</param>
    internal void ParseCsv(string csvPath)
    {
        try
        {
            // State from a previous file is reset on the UI thread before anything else, including
            // when the path is empty, so each run starts from empty lists and hidden error grids.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                CanImport = false;
                Parcels.Clear();
                ParcelsWithoutCustomers.Clear();
                ParcelsWithoutCustomersHashSet.Clear();
                MissingServices.Clear();
                ZeroWeightParcels.Clear();

                ParcelsWithoutCustomersGridIsVisible = false;
                MissingServicesGridIsVisible         = false;
                ZeroWeightParcelsGridIsVisible       = false;
                ImportGridIsVisible                  = true; 
            });
            
            if(string.IsNullOrEmpty(csvPath))
                return;

            Progress = 0;

            // Whatever ReadLineCount returns is the progress denominator; with 200 lines, the 50th
            // record gives Math.Round(50 / 200, 2) = 0.25, and Progress is set to exactly 1 after
            // a complete read.
            long linecount = GetLineCounterReader().ReadLineCount(csvPath);
            string missingServices = "";
            double iteration = 0;

            var converter         = new GlsRowToParcelConverter();

            // IsNewFormat reads the first line of the file, so an empty file throws there and ends
            // up in the outer catch, which logs and rethrows.
            var isNewFormat = IsNewFormat(csvPath);
            
            // The two engines yield different record types, so the engine and its records are
            // handled as dynamic and their members are bound at runtime.
            dynamic engine = isNewFormat ? GetGlsDataV2Engine() : (dynamic)GetGlsDataEngine();

            using(engine)
            {
                // Start reading the csv file
                engine.BeginReadFile(csvPath);

                using var db              = GetApplicationDbContext();
                // Default service prices are loaded once per file and used both by the converter
                // and as fallback for customers without their own prices.
                IEnumerable<ServicePrice> serviceprices = db.GetDefaultServicePrices();

                try
                {
                    foreach(dynamic record in engine)
                    {
                        iteration++;

                        dynamic newparcel = converter.ConvertToParcel(record, serviceprices);
                        // Records that yield no parcel or a parcel number of "0" are skipped, but
                        // they have already advanced the progress counter.
                        if(newparcel == null || newparcel.ParcelNumber == "0")
                            continue;

                        // Do not import parcels twice
                        var parcel = Parcels.FirstOrDefault(p => p.ParcelNumber == newparcel.ParcelNumber);
                        
                        // Rows repeating a parcel number are merged: their services are appended
                        // to the parcel already in Parcels and the later row's other fields are
                        // dropped; the lookup only sees parcels already dispatched into Parcels,
                        // so merging needs Application.Current to be present.
                        if(parcel != null)
                        {
                            foreach(var ps in newparcel.ParcelServices)
                            {
                                parcel.ParcelServices.Add(ps);
                            }
                        }
                        else
                        {
                            parcel = newparcel;
                        }

                        // The flag records which of the two engines produced the parcel.
                        parcel.IsNewParcel = isNewFormat;

                        // A zero weight is only reported when the services contain neither "8" nor
                        // "R"; zero-weight parcels are listed and hide the import grid but do not
                        // block CanImport.
                        if(parcel.ParcelWeight == 0 && (!parcel.Services.Contains("8") && !parcel.Services.Contains("R")))
                        {
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                ZeroWeightParcelsGridIsVisible = true;
                                ImportGridIsVisible            = false;

                                if(!ZeroWeightParcels.Contains(parcel))
                                    ZeroWeightParcels.Add(parcel);
                            });
                        }

                        // Each record triggers its own query, which also loads the customer's
                        // service prices.
                        Customer? customer = db.Customers.Include(x => x.ServicePrices)
                                               .SingleOrDefault(x => x.Id == parcel.CustomerKey);

                        // Parcels with an unknown customer are listed once each and get no
                        // services amount; any such parcel keeps CanImport false.
                        if(customer == null)
                        {
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                ParcelsWithoutCustomersGridIsVisible = true;
                                ImportGridIsVisible                  = false;

                                if(!ParcelsWithoutCustomersHashSet.Contains(parcel))
                                {
                                    ParcelsWithoutCustomersHashSet.Add(parcel);
                                    ParcelsWithoutCustomers.Add(parcel);
                                }
                            });
                        }
                        else
                        {
                            var servicePrices = customer.ServicePrices.ToList();
                            // A customer without its own service prices is priced with the
                            // defaults, and the defaults are also passed separately to the
                            // calculation.
                            if(!servicePrices.Any())
                                servicePrices = serviceprices.ToList();

                            parcel.ServicesAmount = Calculation.CalculateServicesAmount(parcel.Services, parcel.CountryCode, servicePrices, serviceprices, out List<string> missingServicesList);

                            if(missingServicesList.Any())
                            {
                                // Missing service names are accumulated for the final message;
                                // each batch is prefixed with ", " and joined with " ,", so the
                                // leading comma is stripped later.
                                missingServices += ", " + string.Join(" ,", missingServicesList);
                                Application.Current?.Dispatcher.Invoke(() =>
                                {
                                    MissingServicesGridIsVisible = true;
                                    ImportGridIsVisible          = false;

                                    if(!MissingServices.Contains(parcel)) MissingServices.Add(parcel);
                                });
                            }
                        }

                        // Update counter
                        var progress = Math.Round(iteration / linecount, 2);

                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // Contains keeps a merged duplicate from being added again, since the
                            // same instance was already added for its first row.
                            if(!Parcels.Contains(parcel))
                                Parcels.Add(parcel);

                            Progress = progress;
                        });
                    }
                }
                catch(FileHelpersException ex)
                {
                    // A malformed record ends parsing: parcels read so far stay listed, Progress
                    // returns to 0, and because the method returns here CanImport stays false.
                    SystemMessageHandler.AddMessage("Fehler beim Auslesen von " + new FileInfo(csvPath).Name + ":\n " + ex.Message, true);
                    _logger.LogError(ex, "Error parsing {csvPath}", csvPath);

                    engine.Close();
                    Progress = 0;

                    return;
                }


                engine.Close();

                Progress = 1;

                _logger.LogInformation("{RecordsCount} parcels parsed", Parcels.Count);   
            }

            if(ParcelsWithoutCustomers.Any()) SystemMessageHandler.AddMessage("Pakte ohne Kunden gefunden. Kunden müssen vorher angelegt werden", true);

            // For example, an accumulated ", A ,B, C" is trimmed, loses its leading comma through
            // the regex and is trimmed again to "A ,B, C".
            if(MissingServices.Any())
                SystemMessageHandler.AddMessage("Services [ " + Regex.Replace(missingServices.Trim(), "^,", "").Trim()
                        + " ] fehlen und müssen vor dem Import angelegt werden.", true);

            if(ZeroWeightParcels.Any()) SystemMessageHandler.AddMessage("Pakete ohne Gewicht gefunden.", true);

            // Zero-weight parcels are only warned about; only complete customers and service
            // prices allow the import.
            if(!ParcelsWithoutCustomers.Any()
               && !MissingServices.Any())
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CanImport = true;
                });
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Error parsing file {csvPath}", csvPath);

            throw;
        }
    }

    /// <summary>
    /// A first line starting with "PickUp", ignoring case and surrounding whitespace, marks the
    /// newer format; any other first line selects the older one.
    /// </summary>
    private static bool IsNewFormat(string csvPath)
    {
        string firstLine = File.ReadLines(csvPath).First().Trim();

        return firstLine switch
        {
            
            var line when line.StartsWith("PickUp", StringComparison.OrdinalIgnoreCase) => true,
            _ => false
        };
    }

    #endregion

    #region Prices

    /// <summary>
    /// Reads a customer prices file into Prices and IntermediaryPrices; unlike ParseCsv, every
    /// failure ends here, FileHelpers errors and any other exception being reported as a user
    /// message and not rethrown.
    /// </summary>
    private void ParsePricesCsv(string csvPath)
    {
        try
        {
            Progress = 0;

            var encoding = Encoding1252;

            long linecount = 0;

            using(var stream = new FileStream(csvPath, FileMode.Open, FileAccess.Read))
            {
                // Lines are counted in a separate pass with the same encoding to get the progress
                // denominator.
                linecount = stream.CountLines(encoding);
            }

            double counter = 0;

            Application.Current?.Dispatcher.Invoke(() =>
            {
                Prices.Clear();
                IntermediaryPrices.Clear();
            });

            var engine = new FileHelperAsyncEngine<CsvPrice>(encoding);
            using(engine)
            {
                engine.BeginReadFile(csvPath);


                try
                {
                    foreach(CsvPrice row in engine)
                    {
                        counter++;

                        Price? price                      = row.ToPrice();
                        // Each row is converted twice; a row contributes an intermediary price
                        // only when that conversion returns a value, while the result of ToPrice
                        // is always added.
                        IntermediaryPrice? intermdiaryPrice = row.ToIntermediaryPrice();

                        if(intermdiaryPrice != null)
                        {
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                IntermediaryPrices.Add(intermdiaryPrice);
                            });
                        }


                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Prices.Add(price);
                        });

                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // This progress value is not rounded, unlike those of the parcel and
                            // import loops.
                            Progress = counter / linecount;
                        });
                    }
                }

                catch(FileHelpersException ex)
                {
                    SystemMessageHandler.AddMessage("Fehler beim Auslesen von " + new FileInfo(csvPath).Name + ":\n " + ex.Message, true);
                    _logger.LogError(ex, "Error parsing {csvPath}", csvPath);
                    engine.Close();
                    Progress = 0;

                    return;
                }


                engine.Close();

                // CanImportPrices tests Progress == 1, so only this exact assignment after a
                // complete read enables the import, and the requery below makes WPF re-evaluate
                // it.
                Progress = 1;

                Application.Current?.Dispatcher.Invoke(CommandManager.InvalidateRequerySuggested);
                _logger.LogInformation("{PricesCount} prices parsed", Prices.Count);
            }
        }
        catch(Exception ex)
        {
            _logger.LogCritical(ex, "Error parsing file {csvPath}", csvPath);
            SystemMessageHandler.AddMessage("Fehler beim Auslesen von " + new FileInfo(csvPath).Name + ":\n" + ex.Message, true);
        }
    }

    /// <summary>
    /// Import customer prices.
    /// </summary>
    public void ImportPrices()
    {
        try
        {
            // The total covers both lists so one progress bar spans both update passes; with 6
            // prices and 4 intermediary prices it is 10, and after the first 3 prices Progress is
            // 0.3.
            double count     = Prices.Count + IntermediaryPrices.Count;
            double iteration = 0;

            using var   db           = new ApplicationDbContext();
            // Customers are visited by the keys found in Prices only, so intermediary prices are
            // written only for keys that also have at least one price row.
            IEnumerable<string> customerKeys = Prices.Select(x => x.CustomerKey).Distinct();

            foreach(var customerKey in customerKeys)
            {
                Customer? customer = db.Customers.Find(customerKey);
                // Unknown customers are skipped with a log entry and no user message; their rows
                // are never counted, so Progress can stop short of 1 until it is set at the end.
                if(customer == null)
                {
                    _logger.LogInformation("Customer {customerKey} was not found in the database.", customerKey);
                    continue;
                }

                IEnumerable<Price> prices = Prices.Where(x => x.CustomerKey.Equals(customerKey, StringComparison.Ordinal));
                if(prices.Any())
                {
                    // The running iteration is threaded through both update helpers so progress
                    // keeps rising across customers.
                    iteration = UpdatePrices(db, customer, prices, iteration, count);
                }

                IEnumerable<IntermediaryPrice> intermediaryPrices = IntermediaryPrices.Where(x => x.CustomerKey.Equals(customerKey, StringComparison.Ordinal));
                if(intermediaryPrices.Any())
                {
                    iteration = UpdateIntermediaryPrices(db, customer, intermediaryPrices, iteration, count);
                }
            }

            // One SaveChanges commits all replacements; an exception before it leaves the database
            // unchanged and is shown as a message instead of being rethrown.
            db.SaveChanges();
            SystemMessageHandler.AddMessage("Preise und Vermittlerpreise importiert", false);

            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Clearing Prices makes CanImportPrices false again; IntermediaryPrices is not
                // cleared here.
                Prices.Clear();
                Progress = 1;
            });
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Error importing {PricesCount} prices", Prices.Count);

            SystemMessageHandler.AddMessage("Fehler beim Importieren der Preise.", true);
        }
    }

    /// <summary>
    /// Replaces a customer's whole price list by deleting the stored rows and attaching the new
    /// ones, and returns the advanced iteration for the caller's next step.
    /// </summary>
    private double UpdatePrices(ApplicationDbContext db, Customer existingCustomer, IEnumerable<Price> newPrices, double iteration, double count)
    {
        // Explicitly load the Prices collection if it's not already loaded
        db.Entry(existingCustomer).Collection(x => x.Prices).Load();

        // Loading first makes sure every stored price is removed, not only those the context
        // already tracked.
        if(existingCustomer.Prices.Any())
        {
            foreach(Price price in existingCustomer.Prices)
            {
                db.Prices.Remove(price);
            }

            // The navigation collection is emptied as well, so afterwards it holds only the new
            // prices.
            existingCustomer.Prices.Clear();
        }

        foreach(Price price in newPrices)
        {
            price.Customer = existingCustomer;
            existingCustomer.Prices.Add(price);

            db.Prices.Add(price);

            iteration++;
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Progress = Math.Round(iteration / count, 2);
            });
        }

        return iteration;
    }
    /// <summary>
    /// Applies the same replace-all pattern as UpdatePrices to intermediary prices, sharing the
    /// same progress counter.
    /// </summary>
    private double UpdateIntermediaryPrices(ApplicationDbContext db, Customer existingCustomer, IEnumerable<IntermediaryPrice> newIntermediaryPrices, double iteration, double count)
    {
        // Explicitly load the IntermediaryPrices collection if it's not already loaded
        db.Entry(existingCustomer).Collection(x => x.IntermediaryPrices).Load();

        if(existingCustomer.IntermediaryPrices.Any())
        {
            foreach(IntermediaryPrice intermediaryPrice in existingCustomer.IntermediaryPrices)
            {
                db.IntermediaryPrices.Remove(intermediaryPrice);
            }

            existingCustomer.IntermediaryPrices.Clear();
        }

        foreach(IntermediaryPrice intermedaryPrice in newIntermediaryPrices)
        {
            intermedaryPrice.Customer = existingCustomer;
            existingCustomer.IntermediaryPrices.Add(intermedaryPrice);
            db.IntermediaryPrices.Add(intermedaryPrice);
            iteration++;
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Progress = Math.Round(iteration / count, 2);
            });
        }

        return iteration;
    }

    /// <summary>
    /// Sets the can import state.
    /// </summary>
    /// <returns>Returns the can import state.</returns>
    public bool CanImportPrices()
    {
        // The exact comparison with 1 works because ParsePricesCsv and ImportPrices assign the
        // literal 1; a partial value never enables the command.
        return Prices.Any() && Progress == 1;
    }

    #endregion

    #region Customers

    /// <summary>
    /// Reads the customers file into Customers without progress reporting; on a FileHelpers error
    /// the rows read so far stay listed, and every exception ends here as a user message.
    /// </summary>
    private void ParseCustomersCsv(string csvPath)
    {
        try
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Customers.Clear();
            });

            var engine = new FileHelperAsyncEngine<GlsCustomer>(Encoding1252);
            using(engine)
            {
                engine.BeginReadFile(csvPath);


                try
                {
                    foreach(GlsCustomer row in engine)
                    {
                        Customer customer = row.ToCustomer();

                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Customers.Add(customer);
                        });
                    }
                }
                catch(FileHelpersException ex)
                {
                    SystemMessageHandler.AddMessage("Fehler beim Auslesen von " + new FileInfo(csvPath).Name + ":\n " + ex.Message, true);
                    _logger.LogError(ex, "Error parsing {csvPath}", csvPath);

                    engine.Close();
                    Progress = 0;

                    return;
                }


                engine.Close();
                _logger.LogInformation("{CustomersCount} records parsed", Customers.Count);
            }
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Error parsing file {csvPath}", csvPath);
            SystemMessageHandler.AddMessage("Fehler beim Auslesen von " + new FileInfo(csvPath).Name + ":\n" + ex.Message, true);
        }
    }
    /// <summary>
    /// Import customers.
    /// </summary>
    /// <param name="customers">are the customers to import.</param>
    public void ImportCustomers(IEnumerable<Customer> customers)
    {
        try
        {
            // The total comes from Customers rather than from the argument, so callers are
            // expected to pass the contents of Customers; the 3rd of 12 customers sets Progress to
            // 0.25.
            int count     = Customers.Count;
            int iteration = 0;
            using var db = new ApplicationDbContext();
            // New customers are attached to the tenant named in BaseSettings, which is loaded once
            // for the whole run.
            var tenant = db.GetTenant(BaseSettings.TenantName);

            foreach(Customer customer in customers)
            {
                iteration++;
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Progress = (double)iteration / count;
                });

                Customer? existingCustomer = db.Customers.Find(customer.Id);
                
                // Customers are matched by Id: a match has its fields overwritten, otherwise the
                // row is inserted under the tenant.
                if(existingCustomer != null)
                {
                    UpdateCustomer(existingCustomer, customer);
                }
                else
                {
                    customer.Tenant = tenant;
                    // The tenant's customer collection is created on demand when it is null.
                    tenant.Customers ??= new HashSet<Customer>();
                    tenant.Customers.Add(customer);
                    db.Customers.Add(customer);
                }
                
                
            }

            // A single SaveChanges writes all inserts and updates; a failure anywhere is logged
            // and shown, and nothing is saved.
            db.SaveChanges();
            SystemMessageHandler.AddMessage("Kunden importiert", false);

            Application.Current?.Dispatcher.Invoke(() =>
            {
                Customers.Clear();
                Progress = 1;
            });
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Error importing {CustomersCount} customers", Customers.Count);

            SystemMessageHandler.AddMessage("Fehler beim Importieren der Kunden.", true);
        }
    }
    /// <summary>
    /// Copies ten descriptive fields onto the tracked entity, which the change tracker picks up at
    /// SaveChanges; the stored customer's Id, tenant and other collections are left unchanged.
    /// </summary>
    private void UpdateCustomer(Customer existingCustomer, Customer customer)
    {
        existingCustomer.Address = customer.Address;
        existingCustomer.City = customer.City;
        existingCustomer.Clerk = customer.Clerk;
        existingCustomer.Country = customer.Country;
        existingCustomer.CustomerNumber = customer.CustomerNumber;
        existingCustomer.Depot = customer.Depot;
        existingCustomer.FirstName = customer.FirstName;
        existingCustomer.LastName = customer.LastName;
        existingCustomer.Uid = customer.Uid;
        existingCustomer.Zip = customer.Zip;
    }

    #endregion
}
