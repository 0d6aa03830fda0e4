/*
 * Provides the bindable data and commands for a page that edits five price catalogs: weight-based
 * prices, service prices, custom service prices, per-invoice services and surcharges. Each catalog
 * has a displayed collection and a selection collection. The constructor starts background loads
 * that replace the displayed collections on the UI thread. It also wires commands that run the
 * save, delete and index-adjustment methods on the thread pool. Each of those methods opens its
 * own ApplicationDbContext, catches and logs its own exceptions, and reports through
 * SystemMessageHandler. The static Generate methods build the seed catalogs, which the delete
 * methods also use to refuse deleting matching rows, and the static GetCustomer helpers return a
 * customer's own rows or fall back to the defaults.
 */
using BelteTia.DataAccess;
using BelteTia.Model;
using BelteTia.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace BelteTia.ViewModels
{
    /// <summary>
    /// Keeps one displayed collection and one selection collection per catalog. Loading, saving and
    /// deleting each touch only their own pair, so one catalog can be changed without affecting the
    /// others.
    /// </summary>
    public class PricesViewModel : PageViewModel
    {
        /// <summary>
        /// Fraction of the index adjustment processed so far, from 0 to 1. Only
        /// CaclulateIndexAdjustment writes it, always on the UI thread through Dispatcher.Invoke.
        /// Nothing here sets it back to 0 before a run, so the first update of a new run replaces
        /// the 1 left by the previous one.
        /// </summary>
        private double _progress;
        public double Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                RaisePropertyChanged(ref _progress, value);
            }
        }

        /// <summary>
        /// Rows picked for deletion of service prices. DeleteServicePrices walks a copy of it, and
        /// nothing in this class adds to it, so its contents come from whatever binds to it.
        /// </summary>
        public ObservableCollection<ServicePrice> SelectedServicePrices { get; set; } = new ObservableCollection<ServicePrice>();

        /// <summary>
        /// Selection read by DeleteCustomServicePrices. No system-catalog check applies to these
        /// rows.
        /// </summary>
        public ObservableCollection<CustomServicePrice> SelectedCustomServicePrices { get; set; } = new ObservableCollection<CustomServicePrice>();

        /// <summary>
        /// Selection read by DeleteInvoiceServices. As with custom service prices, every selected
        /// row can be deleted.
        /// </summary>
        public ObservableCollection<InvoiceService> SelectedInvoiceServices { get; set; } = new ObservableCollection<InvoiceService>();

        /// <summary>
        /// Selection read by DeletePrices, where rows are matched against the seed weights before
        /// removal.
        /// </summary>
        public ObservableCollection<Price> SelectedPrices { get; set; } = new ObservableCollection<Price>();

        /// <summary>
        /// Selection read by DeleteSurchargePrices, where rows are matched against the seed
        /// surcharge names before removal.
        /// </summary>
        public ObservableCollection<Surcharge> SelectedSurchargePrices { get; set; } = new ObservableCollection<Surcharge>();

        /// <summary>
        /// Logger created once per view model under the category PricesViewModel. Every catch block
        /// in the save, delete and adjustment methods writes to it at Critical level before showing
        /// a user message.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger _logger = BelteTia.Utilities.LoggerFactory.Instance.CreateLogger("PricesViewModel");

        /// <summary>
        /// Replaced as a whole by GetServicePrices rather than cleared and refilled, so bound views
        /// follow the ServicePrices property. Holding on to the old collection instance would miss
        /// the reload.
        /// </summary>
        private ObservableCollection<ServicePrice> _servicePrices = new ObservableCollection<ServicePrice>();
        public ObservableCollection<ServicePrice> ServicePrices
        {
            get
            {
                return _servicePrices;
            }
            set
            {
                RaisePropertyChanged(ref _servicePrices, value);
            }
        }

        /// <summary>
        /// Filled by GetCustomServicePrices. SaveCustomServicePrices writes every row in it back,
        /// and DeleteCustomServicePrices removes from it.
        /// </summary>
        private ObservableCollection<CustomServicePrice> _customServicePrices = new ObservableCollection<CustomServicePrice>();
        public ObservableCollection<CustomServicePrice> CustomServicePrices
        {
            get
            {
                return _customServicePrices;
            }
            set
            {
                RaisePropertyChanged(ref _customServicePrices, value);
            }
        }


        /// <summary>
        /// Filled by GetInvoiceServices. SaveInvoiceServices writes every row back and links new
        /// rows to the default customer.
        /// </summary>
        private ObservableCollection<InvoiceService> _invoiceServices = new ObservableCollection<InvoiceService>();
        public ObservableCollection<InvoiceService> InvoiceServices
        {
            get
            {
                return _invoiceServices;
            }
            set
            {
                RaisePropertyChanged(ref _invoiceServices, value);
            }
        }

        /// <summary>
        /// GetPrices fills this in ascending Weight order. Rows the view adds later are appended at
        /// the end and are not re-sorted here.
        /// </summary>
        private ObservableCollection<Price> _prices = new ObservableCollection<Price>();
        public ObservableCollection<Price> Prices
        {
            get
            {
                return _prices;
            }
            set
            {
                RaisePropertyChanged(ref _prices, value);
            }
        }

        /// <summary>
        /// Filled by GetSurchargePrices. SaveSurchargePrices only updates rows already stored, that
        /// is, rows with a non-zero Id.
        /// </summary>
        private ObservableCollection<Surcharge> _surchargePrices = new ObservableCollection<Surcharge>();
        public ObservableCollection<Surcharge> SurchargePrices
        {
            get
            {
                return _surchargePrices;
            }
            set
            {
                RaisePropertyChanged(ref _surchargePrices, value);
            }
        }

        /// <summary>
        /// Value passed to AdjustAmount for every amount CaclulateIndexAdjustment touches. The
        /// success message prints it followed by a percent sign, so 3.5 appears as 3.5%.
        /// </summary>
        private decimal _indexAdjustment = 0;
        public decimal IndexAdjustment
        {
            get
            {
                return _indexAdjustment;
            }
            set
            {
                RaisePropertyChanged(ref _indexAdjustment, value);
            }
        }


        /// <summary>
        /// Each command below hands its method to Task.Run, so the work runs on a thread-pool
        /// thread. For that reason, the methods that change bound collections or Progress go
        /// through Dispatcher.Invoke.
        /// </summary>
        public ICommand SaveServicePricesCommand { get; set; }
        public ICommand SaveCustomServicePricesCommand { get; set; }
        public ICommand SaveInvoiceServicesCommand { get; set; }
        public ICommand SavePricesCommand { get; set; }
        public ICommand SaveSurchargePricesCommand { get; set; }

        /// <summary>
        /// Each delete command acts on its matching Selected collection. An empty selection returns
        /// at once, before any context is opened.
        /// </summary>
        public ICommand DeleteServicePricesCommand { get; set; }
        public ICommand DeleteCustomServicePricesCommand { get; set; }
        public ICommand DeleteInvoiceServicesCommand { get; set; }
        public ICommand DeletePricesCommand { get; set; }
        public ICommand DeleteSurchargePricesCommand { get; set; }

        /// <summary>
        /// Runs CaclulateIndexAdjustment, which rewrites stored amounts in every row of the Prices,
        /// ServicePrices and Surcharges tables, not only the rows shown on this page.
        /// </summary>
        public ICommand CaclulateIndexAdjustmentCommand { get; set; }

        /// <summary>
        /// The five loads start in parallel and are not awaited, so they may finish in any order.
        /// Each one sets only its own collection. An exception in a load is logged and shown, and
        /// does not reach the constructor.
        /// </summary>
        public PricesViewModel(MainViewModel mvm) : base(mvm)
        {
            // Each loader opens its own ApplicationDbContext inside its method, so the parallel
            // loads never share a context.
            LoadInBackground(GetServicePrices);
            LoadInBackground(GetCustomServicePrices);
            LoadInBackground(GetInvoiceServices);
            LoadInBackground(GetPrices);
            LoadInBackground(GetSurchargePrices);
            // The lambdas await Task.Run. Every save, delete and adjustment method catches
            // Exception itself, so failures inside them end as a logged error and a message rather
            // than as a faulted task here.
            SaveServicePricesCommand = new Command(async () => { await Task.Run(SaveServicePrices); });
            SaveCustomServicePricesCommand = new Command(async () => { await Task.Run(SaveCustomServicePrices); });
            SaveInvoiceServicesCommand = new Command(async () => { await Task.Run(SaveInvoiceServices); });
            SavePricesCommand = new Command(async () => { await Task.Run(SavePrices); });
            SaveSurchargePricesCommand = new Command(async () => { await Task.Run(SaveSurchargePrices); });

            DeleteServicePricesCommand = new Command(async () => { await Task.Run(DeleteServicePrices); });
            DeleteCustomServicePricesCommand = new Command(async () => { await Task.Run(DeleteCustomServicePrices); });
            DeleteInvoiceServicesCommand = new Command(async () => { await Task.Run(DeleteInvoiceServices); });
            DeletePricesCommand = new Command(async () => { await Task.Run(DeletePrices); });
            DeleteSurchargePricesCommand = new Command(async () => { await Task.Run(DeleteSurchargePrices); });

            // The adjustment reads IndexAdjustment when it runs, not when the command is created,
            // so the current field value is used.
            CaclulateIndexAdjustmentCommand = new Command(async () => { await Task.Run(CaclulateIndexAdjustment); });
        }

        /// <summary>
        /// Removes each selected surcharge from the database and from SurchargePrices unless its
        /// Name matches a seed surcharge. Refused rows produce one message each, and the loop
        /// continues with the remaining rows.
        /// </summary>
        private void DeleteSurchargePrices()
        {
            try
            {
                if(!SelectedSurchargePrices.Any())
                {
                    return;
                }
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    // ToList walks a copy, so the loop does not fail if the selection changes
                    // while rows are removed. Changing an ObservableCollection while foreach walks
                    // it throws InvalidOperationException.
                    foreach (var item in SelectedSurchargePrices.ToList())
                    {
                        // The seed list is rebuilt with a null customer only to compare names. The
                        // == match is ordinal and case-sensitive, so a row named Eco is refused
                        // whatever its Amount, while one named eco passes.
                        if (GenerateSurcharges(null).Any(x => x.Name == item.Name))
                        {
                            SystemMessageHandler.AddMessage("Systemkataloge können nicht gelöscht werden.", true);
                            continue;
                        }
                        // A row with Id 0 was never stored, so it is only dropped from the list.
                        // For a stored row, Remove attaches the detached entity and marks it
                        // Deleted for the SaveChanges below.
                        if (item.Id != 0)
                        {
                            db.Surcharges.Remove(item);
                        }
                        // The bound list is changed on the UI thread. If Application.Current is
                        // null, the list keeps the row even though the database delete still goes
                        // ahead.
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            SurchargePrices.Remove(item);
                        });
                    }
                    // One SaveChanges after the loop deletes all accepted rows together. If it
                    // throws, the rows already removed from SurchargePrices stay out of the list
                    // while the database keeps them, until the next load.
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // Any failure, from the context, the seed comparison or SaveChanges, ends here
                // with a log entry and a generic delete-failed message.
                _logger.LogCritical(ex, "Error deleting SelectedSurchargePrices");
                SystemMessageHandler.AddMessage("Fehler beim Löschen", true);
            }
        }

        /// <summary>
        /// Same flow as DeleteSurchargePrices. Here a row counts as a seed entry when its Weight
        /// matches a seed weight under Equals4DigitPrecision.
        /// </summary>
        private void DeletePrices()
        {
            try
            {
                // Returning before the context is created avoids opening a database connection for
                // an empty selection.
                if (!SelectedPrices.Any())
                {
                    return;
                }
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    foreach (var item in SelectedPrices.ToList())
                    {
                        // Only weights are compared, not amounts. A row whose Weight matches 31.5
                        // under Equals4DigitPrecision is refused even if all ten of its prices
                        // were edited. The seed list is rebuilt for every selected row.
                        if (GenerateDefaultPrices(null).Any(x => x.Weight.Equals4DigitPrecision(item.Weight)))
                        {
                            SystemMessageHandler.AddMessage("Systemkataloge können nicht gelöscht werden.", true);
                            continue;
                        }
                        // Unsaved rows, with Id 0, never reach the context, so SaveChanges has
                        // nothing to delete for them.
                        if (item.Id != 0)
                        {
                            db.Prices.Remove(item);
                        }
                        // Removal from Prices uses the same instance taken from the selection, so
                        // it finds the row by reference.
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Prices.Remove(item);
                        });
                    }
                    // Deletions of all accepted rows are sent in this single call after the loop.
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error deleting SelectedPrices");
                SystemMessageHandler.AddMessage("Fehler beim Löschen", true);
            }
        }

        /// <summary>
        /// Unlike the surcharge, price and service-price deletes, this method makes no seed check,
        /// so every selected invoice service can be removed.
        /// </summary>
        private void DeleteInvoiceServices()
        {
            try
            {
                if (!SelectedInvoiceServices.Any())
                {
                    return;
                }
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    // The copy keeps the loop valid if the selection shrinks as rows leave
                    // InvoiceServices.
                    foreach (var item in SelectedInvoiceServices.ToList())
                    {
                        // Only stored rows are handed to the context. A new row is just dropped
                        // from the list.
                        if (item.Id != 0)
                        {
                            db.InvoiceServices.Remove(item);
                        }
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            InvoiceServices.Remove(item);
                        });
                    }
                    // If this throws, rows already removed from InvoiceServices stay removed in
                    // the view until the next load.
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error deleting SelectedInvoiceServices");
                SystemMessageHandler.AddMessage("Fehler beim Löschen", true);
            }
        }

        /// <summary>
        /// Same flow as DeleteInvoiceServices, with no seed check, so any selected custom service
        /// price can be deleted.
        /// </summary>
        private void DeleteCustomServicePrices()
        {
            try
            {
                if(!SelectedCustomServicePrices.Any())
                {
                    return;
                }
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    foreach (var item in SelectedCustomServicePrices.ToList())
                    {
                        // Rows with Id 0 exist only in the list and are removed from it without a
                        // database call.
                        if (item.Id != 0)
                        {
                            db.CustomServicePrices.Remove(item);
                        }
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            CustomServicePrices.Remove(item);
                        });
                    }
                    // All removals are committed together. The catch below reports a failure of
                    // any of them.
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error deleting SelectedCustomServicePrices");
                SystemMessageHandler.AddMessage("Fehler beim Löschen", true);
            }
        }

        /// <summary>
        /// Same flow as DeleteSurchargePrices, except that seed entries are recognized by Code
        /// alone.
        /// </summary>
        private void DeleteServicePrices()
        {
            try
            {
                if(!SelectedServicePrices.Any())
                {
                    return;
                }
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    foreach (var item in SelectedServicePrices.ToList())
                    {
                        // Code is compared ordinally and case-sensitively. A row coded CA passes
                        // because the seed has cA, and a row coded x passes because no seed uses
                        // it, while a row coded t or T is refused.
                        if (GenerateServicePrices(null).Any(x => x.Code == item.Code))
                        {
                            SystemMessageHandler.AddMessage("Systemkataloge können nicht gelöscht werden.", true);
                            continue;
                        }
                        // The seed check runs before this Id test, so a refused row stays in both
                        // the database and the list.
                        if (item.Id != 0)
                        {
                            db.ServicePrices.Remove(item);
                        }
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            ServicePrices.Remove(item);
                        });

                    }
                    // The single SaveChanges commits every accepted deletion. A failure leaves the
                    // database unchanged for this call.
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error deleting SelectedServicePrices");
                SystemMessageHandler.AddMessage("Fehler beim Löschen", true);
            }
        }

        /// <summary>
        /// Runs through LoadInBackground from the constructor. Unlike the save and delete methods,
        /// it has no try/catch of its own.
        /// </summary>
        private void GetServicePrices()
        {
            IEnumerable<ServicePrice> servicePrices;
            // The using declaration disposes db at the end of the method. The braces after it form
            // a plain block, so the context is still open inside the Invoke below.
            using var db = new ApplicationDbContext();
            {
                // Only the call to GetDefaultServicePrices decides which rows appear. This method
                // adds no filtering or ordering.
                servicePrices = db.GetDefaultServicePrices();
                // The new collection is built on the UI thread. If servicePrices is evaluated
                // lazily, the database read happens here too, while db is still undisposed.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    ServicePrices = new ObservableCollection<ServicePrice>(servicePrices);
                });
            }
        }

        /// <summary>
        /// Same pattern as GetServicePrices, for the custom service price catalog.
        /// </summary>
        private void GetCustomServicePrices()
        {
            IEnumerable<CustomServicePrice> servicePrices;
            using var db = new ApplicationDbContext();
            {
                servicePrices = db.GetDefaultCustomServicePrices();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CustomServicePrices = new ObservableCollection<CustomServicePrice>(servicePrices);
                });
            }
        }

        /// <summary>
        /// Same pattern as GetServicePrices, for the per-invoice services.
        /// </summary>
        private void GetInvoiceServices()
        {
            IEnumerable<InvoiceService> invoiceServices;
            using var db = new ApplicationDbContext();
            {
                invoiceServices = db.GetDefaultInvoiceServices();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    InvoiceServices = new ObservableCollection<InvoiceService>(invoiceServices);
                });
            }
        }

        /// <summary>
        /// Same pattern as GetServicePrices, for surcharges. The order is whatever the context
        /// method returns.
        /// </summary>
        private void GetSurchargePrices()
        {
            IEnumerable<Surcharge> surchargePrices;
            using var db = new ApplicationDbContext();
            {
                surchargePrices = db.GetDefaultSurchages();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    SurchargePrices = new ObservableCollection<Surcharge>(surchargePrices);
                });
            }
        }

        /// <summary>
        /// The only loader that sorts its result before showing it.
        /// </summary>
        private void GetPrices()
        {
            IOrderedEnumerable<Price> prices;
            using var db = new ApplicationDbContext();
            {
                // OrderBy is deferred, so the sort runs when the ObservableCollection is built
                // inside the Invoke below, while db is still open. Weights 5, 1 and 31.5 come out
                // as 1, 5, 31.5, and because OrderBy is stable, rows with equal weights keep their
                // source order.
                prices = db.GetDefaultPrices().OrderBy(x => x.Weight);
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Prices = new ObservableCollection<Price>(prices);
                });
            }
        }


        /// <summary>
        /// Writes every row of Prices, not only edited ones. Stored rows are attached and flagged
        /// Modified, and new rows are inserted and linked to the customer whose Id is default.
        /// </summary>
        private void SavePrices()
        {
            try
            {
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    // Walks Prices directly on the worker thread. This relies on the list not
                    // changing during the loop, because a change would make foreach throw into the
                    // catch below.
                    foreach (var item in Prices)
                    {
                        // Id 0 marks a row that has never been saved. Any other Id is treated as
                        // an existing database row.
                        if (item.Id != 0)
                        {
                            // Attach starts tracking the detached row, together with entities it
                            // reaches, in the Unchanged state.
                            db.Attach(item);
                            // Setting Modified makes SaveChanges issue an UPDATE of all the row's
                            // properties, whether or not they were edited.
                            db.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                        }
                        else
                        {
                            // Add marks the row Added. It is inserted by the SaveChanges below,
                            // where a store-generated key replaces Id 0.
                            db.Prices.Add(item);
                            // Queried once per new row. The context returns the same tracked
                            // customer each time, so several new rows join one Prices collection.
                            // SingleOrDefault throws if more than one customer has this Id, which
                            // the catch turns into the error message.
                            Customer customer = db.Customers.Include(x => x.Prices).SingleOrDefault(x => x.Id == "default");
                            if (customer != null)
                            {
                                // Include loaded the customer's Prices, so the new row is added to
                                // a populated collection rather than to an empty one.
                                customer.Prices.Add(item);
                            }
                            // If no default customer exists, Customer is set to null and the row
                            // is still inserted without one.
                            item.Customer = customer;
                        }
                    }

                    // Nothing is written before this call. An exception in any earlier step skips
                    // both the save and the success message.
                    db.SaveChanges();
                    SystemMessageHandler.AddMessage("Preise gespeichert.", false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error saving Prices.");
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Preise", true);
            }
        }

        /// <summary>
        /// Applies IndexAdjustment to every stored price, service price and surcharge, reporting
        /// progress per row and saving everything in one SaveChanges. CustomServicePrices and
        /// InvoiceServices are not touched.
        /// </summary>
        private void CaclulateIndexAdjustment()
        {
            try
            {
                // A single context tracks every changed row until the final SaveChanges.
                using var db = new ApplicationDbContext();
                {
                    // The three counts are taken once, before any row is changed, and form the
                    // progress denominator. For example, 12 prices, 25 service prices and 4
                    // surcharges give 41. When all three are 0 no loop body runs, so the division
                    // below never sees a zero count.
                    var elementCount = db.Prices.Count() + db.ServicePrices.Count() + db.Surcharges.Count();
                    var iteration = 0;
                    // Enumerating db.Prices loads tracked entities, so the assignments below are
                    // detected as changes at SaveChanges.
                    foreach (var item in db.Prices)
                    {
                        iteration++;

                        // The same IndexAdjustment goes to all ten price columns of each row. No
                        // column is skipped, including columns whose value is 0.
                        item.Price_2 = item.Price_2.AdjustAmount(IndexAdjustment);
                        item.Price_3 = item.Price_3.AdjustAmount(IndexAdjustment);
                        item.Price_4 = item.Price_4.AdjustAmount(IndexAdjustment);
                        item.Price_5 = item.Price_5.AdjustAmount(IndexAdjustment);
                        item.Price_6 = item.Price_6.AdjustAmount(IndexAdjustment);
                        item.Price_7 = item.Price_7.AdjustAmount(IndexAdjustment);
                        item.Price_8 = item.Price_8.AdjustAmount(IndexAdjustment);
                        item.Price_A = item.Price_A.AdjustAmount(IndexAdjustment);
                        item.Price_D = item.Price_D.AdjustAmount(IndexAdjustment);
                        item.Price_T = item.Price_T.AdjustAmount(IndexAdjustment);
                        // With 41 elements, after the 12th price 12 / 41.0 = 0.2927 is rounded to
                        // 0.29, and the 41st element gives 41 / 41.0 = 1.
                        var progress = System.Math.Round(iteration / (double)elementCount, 2);
                        // Invoke blocks the worker until the UI thread has set Progress, once per
                        // row, so each row costs one round trip to the UI thread.
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Progress = progress;
                        });
                    }

                    // The counter continues from the price loop. With the example numbers,
                    // progress here runs from 13/41, shown as 0.32, to 37/41, shown as 0.9.
                    foreach (var item in db.ServicePrices)
                    {
                        iteration++;

                        // A service price has one amount column, so each row gets a single
                        // adjustment.
                        item.Price = item.Price.AdjustAmount(IndexAdjustment);
                        var progress = System.Math.Round(iteration / (double)elementCount, 2);
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Progress = progress;
                        });
                    }
                    // Surcharges finish the count. With the example numbers they go from 38/41,
                    // shown as 0.93, to 41/41, shown as 1.
                    foreach (var item in db.Surcharges)
                    {
                        iteration++;

                        // Only Amount is adjusted. The surcharge name is kept, so a seed surcharge
                        // stays recognizable to DeleteSurchargePrices.
                        item.Amount = item.Amount.AdjustAmount(IndexAdjustment);
                        var progress = System.Math.Round(iteration / (double)elementCount, 2);
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            Progress = progress;
                        });
                    }
                    
                    // A single SaveChanges. An exception before it leaves every stored amount
                    // unchanged, although Progress may already show a partial value.
                    db.SaveChanges();

                    // Progress is set to 1 explicitly, which also covers empty tables where no
                    // loop reported anything. The page's collections are not reloaded here, so
                    // they keep showing the amounts read before this run.
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        Progress = 1;
                    });
                    // The message shows the IndexAdjustment value read at this point, which the
                    // user may have changed since the run began.
                    SystemMessageHandler.AddMessage($"Indexanpassung um {IndexAdjustment}% durchgeführt.", false);
                }
            }
            catch (Exception ex)
            {
                // Reached for failures in counting, enumerating or saving. Progress then stays at
                // its last reported value.
                _logger.LogCritical(ex, "Error cacluclating index adjustment.");
                SystemMessageHandler.AddMessage("Fehler bei der Indexanpassung", true);
            }
        }

        /// <summary>
        /// Updates stored surcharges only. Rows with Id 0 are skipped, so a new surcharge in
        /// SurchargePrices is neither inserted nor linked to a customer here, and the success
        /// message still appears.
        /// </summary>
        private void SaveSurchargePrices()
        {
            try
            {
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    // Walks the displayed collection on the worker thread, so it must not change
                    // while the loop runs.
                    foreach (var item in SurchargePrices)
                    {
                        // Skipping unsaved rows means no Add is made and no default customer
                        // lookup is needed in this method.
                        if (item.Id == 0)
                        {
                            continue;
                        }
                        // Every stored row is attached and marked Modified, so all of them are
                        // rewritten even when only one was edited.
                        db.Attach(item);
                        db.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                    }

                    // If no row has a non-zero Id, SaveChanges has nothing to write and the
                    // success message is still shown.
                    db.SaveChanges();
                    SystemMessageHandler.AddMessage("Zuschläge gespeichert.", false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error saving Surcharge Prices.");
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Zuschläge", true);
            }
        }

        /// <summary>
        /// Same update-or-insert split as SavePrices, with new rows added to the default customer's
        /// ServicePrices.
        /// </summary>
        private void SaveServicePrices()
        {
            try
            {
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    // Every row in ServicePrices is sent, so stored rows are rewritten even when
                    // unchanged.
                    foreach (var item in ServicePrices)
                    {
                        if (item.Id != 0)
                        {
                            db.Attach(item);
                            db.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                        }
                        else
                        {
                            // The new row stays in ServicePrices as the same instance, so once a
                            // store-generated key is set, a later save treats it as stored.
                            db.ServicePrices.Add(item);
                            // Include loads the customer's ServicePrices so that the Add below
                            // goes into the loaded collection.
                            Customer customer = db.Customers.Include(x => x.ServicePrices).SingleOrDefault(x => x.Id == "default");
                            if (customer != null)
                            {
                                customer.ServicePrices.Add(item);
                            }
                            // With no default customer found, the row is inserted with a null
                            // Customer rather than being rejected.
                            item.Customer = customer;
                        }
                    }

                    // Inserts and updates from the loop are all committed here in one call.
                    db.SaveChanges();
                    SystemMessageHandler.AddMessage("Service Preise gespeichert.", false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error saving ServicePrices.");
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Service Preise", true);
            }
        }
        /// <summary>
        /// Same update-or-insert split as SavePrices, with new rows added to the default customer's
        /// CustomServicePrices.
        /// </summary>
        private void SaveCustomServicePrices()
        {
            try
            {
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    // As in the other saves, the loop reads the bound collection directly and
                    // writes every row it holds.
                    foreach (var item in CustomServicePrices)
                    {
                        if (item.Id != 0)
                        {
                            db.Attach(item);
                            db.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                        }
                        else
                        {
                            // New rows are added to the context before the customer lookup, so a
                            // lookup failure lands in the catch with nothing saved.
                            db.CustomServicePrices.Add(item);
                            // Repeated per new row, returning the same tracked customer each time.
                            Customer customer = db.Customers.Include(x => x.CustomServicePrices).SingleOrDefault(x => x.Id == "default");
                            if (customer != null)
                            {
                                customer.CustomServicePrices.Add(item);
                            }
                            item.Customer = customer;
                        }
                    }

                    // Nothing reaches the database before this call. A missing default customer
                    // still lets the rows be saved with a null Customer.
                    db.SaveChanges();
                    SystemMessageHandler.AddMessage("Custom Service Preise gespeichert.", false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error saving CustomServicePrices.");
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Custom Service Preise", true);
            }
        }
        /// <summary>
        /// Differs from the other saves in that a missing default customer is an error. The
        /// exception skips SaveChanges, so none of the rows, stored or new, are written, and the
        /// failure message is shown.
        /// </summary>
        private void SaveInvoiceServices()
        {
            try
            {
                using ApplicationDbContext db = new ApplicationDbContext();
                {
                    // Stored rows are updated as-is, and only new rows trigger the customer lookup
                    // and the exception path.
                    foreach (var item in InvoiceServices)
                    {
                        if (item.Id != 0)
                        {
                            db.Attach(item);
                            db.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                        }
                        else
                        {
                            // The row is queued for insert before the lookup. The exception below
                            // prevents SaveChanges, so it is never written.
                            db.InvoiceServices.Add(item);
                            Customer customer = db.Customers.Include(x => x.CustomServicePrices).SingleOrDefault(x => x.Id == "default");
                            // One missing default customer aborts the whole save, including
                            // updates to stored rows queued earlier in the loop.
                            if (customer == null)
                            {
                                throw new InvalidOperationException("Default customer was null");
                            }
                            // If the InvoiceServices navigation is null, a new collection is
                            // created before the add.
                            if (customer.InvoiceServices == null)
                            {
                                customer.InvoiceServices = new ObservableCollection<InvoiceService>();
                            }
                            // Both sides of the link are set, on the collection and on
                            // item.Customer, before SaveChanges.
                            customer.InvoiceServices.Add(item);
                            item.Customer = customer;
                        }
                    }

                    // All queued inserts and updates are written together, only after the loop has
                    // finished without an exception.
                    db.SaveChanges();
                    SystemMessageHandler.AddMessage("Services pro Rechnung gespeichert.", false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error saving InvoiceServices.");
                SystemMessageHandler.AddMessage("Fehler beim Speichern der Services pro Rechnung", true);
            }
        }

        /// <summary>
        /// Builds a fresh list of 25 service prices on each call, with Customer set to the argument
        /// on every entry, which may be null. DeleteServicePrices compares against the Code values
        /// only.
        /// </summary>
        internal static IEnumerable<ServicePrice> GenerateServicePrices(Customer customer)
        {
            // Code comparisons elsewhere are case-sensitive, so t and T are separate entries.
            // NewCodes is a comma-separated list without spaces, and the entries for 0 and o leave
            // it unset.
            List<ServicePrice> servicePrices = new List<ServicePrice>
            {
                new ()
                {
                    Customer = customer,
                    Code = "0",
                    Price = 0,
                },
                new ()
                {
                    Customer = customer,
                    Code = "2",
                    Price = (decimal)2.5,
                    NewCodes = "30209,30210,30211,30217,30244,31209,31210,31211,31217,31244,32209,32210,32211,32317"
                },
                new ()
                {
                    Customer = customer,
                    Code = "6",
                    Price = (decimal)4.75,
                    NewCodes = "30100,33100,33164",
                },
                new ()
                {
                    Customer = customer,
                    Code = "7",
                    Price = (decimal)4.75,
                    NewCodes = "30101,33101,33165"
                },
                new ()
                {
                    Customer = customer,
                    Code = "y",
                    Price = 4,
                    NewCodes = "30161,31161,33161,33167",
                },
                new ()
                {
                    Customer = customer,
                    Code = "3",
                    Price = 5,
                    NewCodes = "30162,31162,33162,33168"
                },
                new ()
                {
                    Customer = customer,
                    Code = "8",
                    Price = 3,
                    NewCodes = "34219",
                },
                new ()
                {
                    Customer = customer,
                    Code = "cA",
                    Price = 5,
                    NewCodes = "33103,30103"
                },
                new ()
                {
                    Customer = customer,
                    Code = "cD",
                    Price = (decimal)16.5,
                    NewCodes = "31103",
                },
                new ()
                {
                    Customer = customer,
                    Code = "m",
                    Price = (decimal)4.5,
                    NewCodes = "33126,33149",
                },
                new ()
                {
                    Customer = customer,
                    Code = "t",
                    Price = (decimal)8.5 ,
                    NewCodes = "33124,33148"
                },
                new ()
                {
                    Customer = customer,
                    Code = "T",
                    Price = 0,
                    NewCodes = "33009,33013",
                },
                new ()
                {
                    Customer = customer,
                    Code = "I",
                    Price = (decimal)6.5,
                    NewCodes = "31100,31101"
                },
                new ()
                {
                    Customer = customer,
                    Code = "b",
                    Price = 13,
                    NewCodes = "33131,33156"
                },
                new ()
                {
                    Customer = customer,
                    Code = "s",
                    Price = 16,
                    NewCodes = "33131,33156"
                },
                new ()
                {
                    Customer = customer,
                    Code = "U",
                    Price = 2,
                    NewCodes = "30106,31106",
                },
                new ()
                {
                    Customer = customer,
                    Code = "R",
                    Price = 0,
                    NewCodes = "30205,31205,32205,30236"
                },
                new ()
                {
                    Customer = customer,
                    Code = "J",
                    Price = (decimal)0.1,
                    NewCodes = "30159,31159,33169",
                },
                new ()
                {
                    Customer = customer,
                    Code = "z",
                    Price = (decimal)0.3,
                    NewCodes = "30105,31105"
                },
                new ()
                {
                    Customer = customer,
                    Code = "o",
                    Price = 0,
                },
                new ()
                {
                    Customer = customer,
                    Code = "9",
                    Price = (decimal)13.5,
                    NewCodes = "33123,33147"
                },
                new ()
                {
                    Customer = customer,
                    Code = "A",
                    Price = 0,
                    NewCodes = "30203,31203,32203",
                },
                new ()
                {
                    Customer = customer,
                    Code = "E",
                    Price = 0,
                    NewCodes = "30213,31213,32213"
                },
                new ()
                {
                    Customer = customer,
                    Code = "F",
                    Price = 0,
                    NewCodes = "30134,31143",
                },
                new ()
                {
                    Customer = customer,
                    Code = "#",
                    Price = 0,
                    NewCodes = "30000,30102,30104,30107,30108,30109,30110,30115,30116,30117,30118,30134,30145,30200,30201,30202,30207,30215,30224,30228,30230,30232,30242,30243,30261,31003,31007,31102,31143,31145,31200,31201,31202,31207,31215,31224,31228,31230,31232,31236,31242,31243,31261,33012,32200,32201,32202,32207,32217,32225,32226,32228,32230,32232,32233,32234,32235,32236,32241,32242,32243,32261,34222,34220"
                },
            };

            // The list is returned as IEnumerable and can be enumerated repeatedly.
            // DeleteServicePrices rebuilds it once for every selected row.
            return servicePrices;
        }

        /// <summary>
        /// Builds twelve price rows keyed by ascending Weight from 1 to 50, with ten price columns
        /// each. DeletePrices uses only the Weight values to refuse deletion.
        /// </summary>
        internal static IEnumerable<Price> GenerateDefaultPrices(Customer customer)
        {
            // Each (decimal) cast converts a double literal, so (decimal)3.43 becomes 3.43m. Whole
            // numbers such as 12 convert implicitly.
            List<Price> prices = new List<Price>
            {
                new () {
                    // Customer is set on every row to the argument. The delete guard passes null
                    // because it only reads Weight.
                    Customer = customer,
                    Weight = 1,
                    Price_A = (decimal)3.43,
                    Price_D = (decimal)6.41,
                    Price_2 = (decimal)9.82,
                    Price_3 = (decimal)10.47,
                    Price_4 = (decimal)12.49,
                    Price_5 = (decimal)16.21,
                    Price_6 = (decimal)20.1,
                    Price_7 = (decimal)35.27,
                    Price_8 = (decimal)50.09,
                    Price_T = (decimal)6.7,
                },
                    new () {
                    Customer = customer,
                    Weight = 2,
                    Price_A = (decimal)3.43,
                    Price_D = (decimal)6.41,
                    Price_2 = (decimal)9.82,
                    Price_3 = (decimal)10.47,
                    Price_4 = (decimal)12.49,
                    Price_5 = (decimal)16.21,
                    Price_6 = (decimal)20.1,
                    Price_7 = (decimal)35.27,
                    Price_8 = (decimal)50.09,
                    Price_T = (decimal)7.29,
                },
                        new () {
                    Customer = customer,
                    Weight = 3,
                    Price_A = (decimal)4.18,
                    Price_D = (decimal)6.41,
                    Price_2 = (decimal)9.82,
                    Price_3 = (decimal)10.47,
                    Price_4 = (decimal)12.49,
                    Price_5 = (decimal)16.21,
                    Price_6 = (decimal)20.1,
                    Price_7 = (decimal)35.27,
                    Price_8 = (decimal)50.09,
                    Price_T = (decimal)7.29,
                },
                 new () {
                    Customer = customer,
                    Weight = 5,
                    Price_A = (decimal)4.18,
                    Price_D = (decimal)6.65,
                    Price_2 = (decimal)9.82,
                    Price_3 = (decimal)10.47,
                    Price_4 = (decimal)12.49,
                    Price_5 = (decimal)16.21,
                    Price_6 = (decimal)20.1,
                    Price_7 = (decimal)35.27,
                    Price_8 = (decimal)50.09,
                    Price_T = (decimal)8.14,
                },
                  new () {
                    Customer = customer,
                    Weight = 10,
                    Price_A = (decimal)4.45,
                    Price_D = (decimal)7.76,
                    Price_2 = (decimal)10.47,
                    Price_3 = (decimal)11.2,
                    Price_4 = (decimal)13.44,
                    Price_5 = (decimal)17.51,
                    Price_6 = (decimal)21.78,
                    Price_7 = (decimal)38.49,
                    Price_8 = (decimal)67.45,
                    Price_T = (decimal)9.38,
                },
                  new () {
                    Customer = customer,
                    Weight = 15,
                    Price_A = (decimal)4.71,
                    Price_D = (decimal)8.84,
                    Price_2 = (decimal)11.2,
                    Price_3 = 12,
                    Price_4 = (decimal)14.48,
                    Price_5 = (decimal)18.96,
                    Price_6 = (decimal)23.64,
                    Price_7 = (decimal)41.99,
                    Price_8 = (decimal)85.13,
                    Price_T = (decimal)10.29,
                },
                new () {
                    Customer = customer,
                    Weight = 20,
                    Price_A = (decimal)5.09,
                    Price_D = (decimal)9.77,
                    Price_2 = 12,
                    Price_3 = (decimal)12.88,
                    Price_4 = (decimal)15.59,
                    Price_5 = (decimal)20.51,
                    Price_6 = (decimal)25.67,
                    Price_7 = (decimal)45.88,
                    Price_8 = (decimal)102.81,
                    Price_T = 12,
                },
                                  new () {
                    Customer = customer,
                    Weight = 25,
                    Price_A = (decimal)5.36,
                    Price_D = (decimal)10.02,
                    Price_2 = (decimal)12.88,
                    Price_3 = (decimal)13.85,
                    Price_4 = (decimal)16.83,
                    Price_5 = (decimal)22.26,
                    Price_6 = (decimal)27.91,
                    Price_7 = (decimal)50.16,
                    Price_8 = (decimal)120.49,
                    Price_T = (decimal)13.13,
                },
                new () {
                    Customer = customer,
                    Weight = 30,
                    Price_A = (decimal)5.57,
                    Price_D = (decimal)10.31,
                    Price_2 = (decimal)14.33,
                    Price_3 = (decimal)15.42,
                    Price_4 = (decimal)18.86,
                    Price_5 = (decimal)25.11,
                    Price_6 = (decimal)31.62,
                    Price_7 = (decimal)57.2,
                    Price_8 = (decimal)138.17,
                    Price_T = (decimal)14.52,
                },
                 new () {
                    Customer = customer,
                    Weight = 31.5,
                    Price_A = (decimal)5.57,
                    Price_D = (decimal)18.39,
                    Price_2 = (decimal)27.55,
                    Price_3 = (decimal)29.72,
                    Price_4 = (decimal)36.66,
                    Price_5 = (decimal)49.09,
                    Price_6 = (decimal)62.14,
                    Price_7 = (decimal)113.33,
                    Price_8 = (decimal)175.68,
                    Price_T = (decimal)20.73,
                },
                 new () {
                    Customer = customer,
                    Weight = 40,
                    Price_A = (decimal)20.73,
                    Price_D = (decimal)18.39,
                    Price_2 = (decimal)27.55,
                    Price_3 = (decimal)29.72,
                    Price_4 = (decimal)36.66,
                    Price_5 = (decimal)49.09,
                    Price_6 = (decimal)62.14,
                    Price_7 = (decimal)113.33,
                    Price_8 = (decimal)175.68,
                    Price_T = (decimal)20.73,
                },
                new () {
                    Customer = customer,
                    Weight = 50,
                    Price_A = (decimal)26.25,
                    Price_D = (decimal)19.83,
                    Price_2 = (decimal)29.76,
                    Price_3 = (decimal)31.07,
                    Price_4 = (decimal)39.78,
                    Price_5 = (decimal)53.48,
                    Price_6 = (decimal)68.15,
                    Price_7 = (decimal)124.12,
                    Price_8 = (decimal)211.04,
                    Price_T = (decimal)26.25,
                },
            };

            // A new list is returned each call, so callers can change the rows without affecting
            // later calls.
            return prices;
        }

        /// <summary>
        /// Builds IntermediaryPrice rows with the same twelve weights and amounts as
        /// GenerateDefaultPrices. The two lists are separate literals, so changing one leaves the
        /// other as it is.
        /// </summary>
        internal static IEnumerable<IntermediaryPrice> GenerateDefaultIntermediaryPrices(Customer customer)
        {
            // Uses the same decimal conversions and weight order as GenerateDefaultPrices, from 1
            // up to 50.
            List<IntermediaryPrice> prices = new List<IntermediaryPrice>
            {
                new () {
                    Customer = customer,
                    Weight = 1,
                    Price_A = (decimal)3.43,
                    Price_D = (decimal)6.41,
                    Price_2 = (decimal)9.82,
                    Price_3 = (decimal)10.47,
                    Price_4 = (decimal)12.49,
                    Price_5 = (decimal)16.21,
                    Price_6 = (decimal)20.1,
                    Price_7 = (decimal)35.27,
                    Price_8 = (decimal)50.09,
                    Price_T = (decimal)6.7,
                },
                    new () {
                    Customer = customer,
                    Weight = 2,
                    Price_A = (decimal)3.43,
                    Price_D = (decimal)6.41,
                    Price_2 = (decimal)9.82,
                    Price_3 = (decimal)10.47,
                    Price_4 = (decimal)12.49,
                    Price_5 = (decimal)16.21,
                    Price_6 = (decimal)20.1,
                    Price_7 = (decimal)35.27,
                    Price_8 = (decimal)50.09,
                    Price_T = (decimal)7.29,
                },
                        new () {
                    Customer = customer,
                    Weight = 3,
                    Price_A = (decimal)4.18,
                    Price_D = (decimal)6.41,
                    Price_2 = (decimal)9.82,
                    Price_3 = (decimal)10.47,
                    Price_4 = (decimal)12.49,
                    Price_5 = (decimal)16.21,
                    Price_6 = (decimal)20.1,
                    Price_7 = (decimal)35.27,
                    Price_8 = (decimal)50.09,
                    Price_T = (decimal)7.29,
                },
                 new () {
                    Customer = customer,
                    Weight = 5,
                    Price_A = (decimal)4.18,
                    Price_D = (decimal)6.65,
                    Price_2 = (decimal)9.82,
                    Price_3 = (decimal)10.47,
                    Price_4 = (decimal)12.49,
                    Price_5 = (decimal)16.21,
                    Price_6 = (decimal)20.1,
                    Price_7 = (decimal)35.27,
                    Price_8 = (decimal)50.09,
                    Price_T = (decimal)8.14,
                },
                  new () {
                    Customer = customer,
                    Weight = 10,
                    Price_A = (decimal)4.45,
                    Price_D = (decimal)7.76,
                    Price_2 = (decimal)10.47,
                    Price_3 = (decimal)11.2,
                    Price_4 = (decimal)13.44,
                    Price_5 = (decimal)17.51,
                    Price_6 = (decimal)21.78,
                    Price_7 = (decimal)38.49,
                    Price_8 = (decimal)67.45,
                    Price_T = (decimal)9.38,
                },
                  new () {
                    Customer = customer,
                    Weight = 15,
                    Price_A = (decimal)4.71,
                    Price_D = (decimal)8.84,
                    Price_2 = (decimal)11.2,
                    Price_3 = 12,
                    Price_4 = (decimal)14.48,
                    Price_5 = (decimal)18.96,
                    Price_6 = (decimal)23.64,
                    Price_7 = (decimal)41.99,
                    Price_8 = (decimal)85.13,
                    Price_T = (decimal)10.29,
                },
                new () {
                    Customer = customer,
                    Weight = 20,
                    Price_A = (decimal)5.09,
                    Price_D = (decimal)9.77,
                    Price_2 = 12,
                    Price_3 = (decimal)12.88,
                    Price_4 = (decimal)15.59,
                    Price_5 = (decimal)20.51,
                    Price_6 = (decimal)25.67,
                    Price_7 = (decimal)45.88,
                    Price_8 = (decimal)102.81,
                    Price_T = 12,
                },
                                  new () {
                    Customer = customer,
                    Weight = 25,
                    Price_A = (decimal)5.36,
                    Price_D = (decimal)10.02,
                    Price_2 = (decimal)12.88,
                    Price_3 = (decimal)13.85,
                    Price_4 = (decimal)16.83,
                    Price_5 = (decimal)22.26,
                    Price_6 = (decimal)27.91,
                    Price_7 = (decimal)50.16,
                    Price_8 = (decimal)120.49,
                    Price_T = (decimal)13.13,
                },
                new () {
                    Customer = customer,
                    Weight = 30,
                    Price_A = (decimal)5.57,
                    Price_D = (decimal)10.31,
                    Price_2 = (decimal)14.33,
                    Price_3 = (decimal)15.42,
                    Price_4 = (decimal)18.86,
                    Price_5 = (decimal)25.11,
                    Price_6 = (decimal)31.62,
                    Price_7 = (decimal)57.2,
                    Price_8 = (decimal)138.17,
                    Price_T = (decimal)14.52,
                },
                 new () {
                    Customer = customer,
                    Weight = 31.5,
                    Price_A = (decimal)5.57,
                    Price_D = (decimal)18.39,
                    Price_2 = (decimal)27.55,
                    Price_3 = (decimal)29.72,
                    Price_4 = (decimal)36.66,
                    Price_5 = (decimal)49.09,
                    Price_6 = (decimal)62.14,
                    Price_7 = (decimal)113.33,
                    Price_8 = (decimal)175.68,
                    Price_T = (decimal)20.73,
                },
                 new () {
                    Customer = customer,
                    Weight = 40,
                    Price_A = (decimal)20.73,
                    Price_D = (decimal)18.39,
                    Price_2 = (decimal)27.55,
                    Price_3 = (decimal)29.72,
                    Price_4 = (decimal)36.66,
                    Price_5 = (decimal)49.09,
                    Price_6 = (decimal)62.14,
                    Price_7 = (decimal)113.33,
                    Price_8 = (decimal)175.68,
                    Price_T = (decimal)20.73,
                },
                new () {
                    Customer = customer,
                    Weight = 50,
                    Price_A = (decimal)26.25,
                    Price_D = (decimal)19.83,
                    Price_2 = (decimal)29.76,
                    Price_3 = (decimal)31.07,
                    Price_4 = (decimal)39.78,
                    Price_5 = (decimal)53.48,
                    Price_6 = (decimal)68.15,
                    Price_7 = (decimal)124.12,
                    Price_8 = (decimal)211.04,
                    Price_T = (decimal)26.25,
                },
            };

            // Each call returns newly created rows tied to the given customer.
            return prices;
        }

        /// <summary>
        /// Builds four named surcharges. DeleteSurchargePrices refuses any stored surcharge whose
        /// Name equals one of these four exactly.
        /// </summary>
        internal static IEnumerable<Surcharge> GenerateSurcharges(Customer customer)
        {
            // Amounts are decimals converted from double literals, and two of the four entries
            // start at 0.
            List<Surcharge> surchargePrices = new List<Surcharge>
            {
                new ()
                {
                    Customer = customer,
                    Name = "Toll",
                    Amount = (decimal)0.16
                },
                new ()
                {
                    Customer = customer,
                    Name = "Eco",
                    Amount = (decimal)0.075
                },
                new ()
                {
                    Customer = customer,
                    Name = "Service",
                    Amount = 0
                },
                new ()
                {
                    Customer = customer,
                    Name = "KlimaProtect",
                    Amount = 0
                },
            };

            // A fresh list per call, so the delete guard compares names against new instances each
            // time.
            return surchargePrices;
        }

        /// <summary>
        /// Returns the customer's own service prices, or the default list when the customer has
        /// none. The default list is always loaded and handed back through the out parameter, so it
        /// is available either way.
        /// </summary>
        internal static List<ServicePrice> GetCustomerServicePrices(ApplicationDbContext db, Customer customer, out List<ServicePrice> defaultServicePrices)
        {
            // Query() runs a database query for the related rows instead of reading whatever is
            // already loaded in the navigation property.
            var servicePrices = db.Entry(customer).Collection(x => x.ServicePrices).Query().ToList();
            // Loaded even when the customer has its own rows, which costs a second query on every
            // call.
            defaultServicePrices = db.GetDefaultServicePrices().ToList();
            // With no own rows, the returned list and defaultServicePrices are the same List
            // instance, so adding to one shows up in the other.
            if (!servicePrices.Any())
            {
                servicePrices = defaultServicePrices;
            }

            return servicePrices;
        }
        /// <summary>
        /// Same contract as GetCustomerServicePrices, for custom service prices, including the
        /// shared list when the customer has none.
        /// </summary>
        internal static List<CustomServicePrice> GetCustomerCustomServicePrices(ApplicationDbContext db, Customer customer, out List<CustomServicePrice> defaultCustomServicePrices)
        {
            // Queries the customer's custom service prices from the database rather than from the
            // loaded navigation.
            var servicePrices = db.Entry(customer).Collection(x => x.CustomServicePrices).Query().ToList();
            // Always loaded, so the out value is set whether or not the fallback is used.
            defaultCustomServicePrices = db.GetDefaultCustomServicePrices().ToList();

            // An empty result from the customer query, not an error, is what selects the defaults.
            if (!servicePrices.Any())
            {
                servicePrices = defaultCustomServicePrices;
            }

            return servicePrices;
        }
        /// <summary>
        /// Unlike the other helpers, it attaches customer first. Attach throws if the context
        /// already tracks a different instance with the same key. It returns only the list, with no
        /// out defaults.
        /// </summary>
        internal static List<Price> GetCustomerPrices(ApplicationDbContext db, Customer customer)
        {
            // Attaching makes the context track customer, so the Entry call below refers to a
            // tracked entity.
            db.Attach(customer);
            // The query returns the customer's stored prices in database order. No sorting is
            // applied here.
            var prices = db.Entry(customer).Collection(x => x.Prices).Query().ToList();

            // A customer with no price rows gets the default list instead, which is not linked to
            // that customer.
            if (!prices.Any())
            {
                prices = db.GetDefaultPrices().ToList();
            }

            return prices;
        }
        /// <summary>
        /// Same fallback as GetCustomerPrices, but without the Attach call and without an out
        /// parameter.
        /// </summary>
        internal static List<IntermediaryPrice> GetCustomerIntermediaryPrices(ApplicationDbContext db, Customer customer)
        {
            // Reads the customer's intermediary prices through a database query on the navigation.
            var prices = db.Entry(customer).Collection(x => x.IntermediaryPrices).Query().ToList();

            // An empty result selects the default intermediary prices from the context.
            if (!prices.Any())
            {
                prices = db.GetDefaultIntermediaryPrices().ToList();
            }

            return prices;
        }
    }
}
