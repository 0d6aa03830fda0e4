/*
 * Base for the application's pages. It holds a title, a visibility flag that MainViewModel
 * switches, and a back reference to MainViewModel. The three GoTo commands build a "name::value"
 * filter from their parameter and pass it with the target page to
 * MainViewModel.ActivatePageAndSearch, which searches and then shows that page. LoadInBackground
 * lets derived pages run a load on a pool thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using BelteTia.Utilities;
using Microsoft.Extensions.Logging;
using LoggerFactory = BelteTia.Utilities.LoggerFactory;

namespace BelteTia.ViewModels;

public class PageViewModel : BaseViewModel
{
  private string _title;

  public string Title {
    get => _title;
    set => RaisePropertyChanged(ref _title, value);
  }

  private bool _pageIsVisible;

  /// <summary>
  /// Derived pages may override it; ActivatePage and HideAllPages set it.
  /// </summary>
  public virtual bool PageIsVisible {
    get => _pageIsVisible;
    set => RaisePropertyChanged(ref _pageIsVisible, value);
  }

  public MainViewModel Mvm { get; init; }

  #region commands

  public ICommand GoToInvoiceCommand { get; set; }

  public ICommand GoToParcelCommand { get; set; }

  public ICommand GoToCustomerCommand { get; set; }
  #endregion

  #region constructors

  public PageViewModel(MainViewModel mvm) {
    Mvm = mvm;
    GoToInvoiceCommand = new CommandParam(param => GoToInvoice(param));
    GoToParcelCommand = new CommandParam(param => GoToParcel(param));
    GoToCustomerCommand = new CommandParam(param => GoToCustomer(param));
  }
  #endregion

  /// <summary>
  /// Runs a page's load on a pool thread without waiting for it. A failing load is logged and shown
  /// as a message, so it does not end the program from the unawaited call.
  /// </summary>
  protected async void LoadInBackground(Action load) {
    try {
      // The caller continues at this await while load runs; an exception from load is rethrown
      // here and caught below.
      await Task.Run(load);
    }
    catch (Exception ex) {
      LoggerFactory.Instance.CreateLogger(GetType().Name).LogCritical(ex, "Error loading {Load}", load.Method.Name);
      SystemMessageHandler.AddMessage("Fehler beim Laden der Daten", true);
    }
  }

  private void GoToInvoice(object invoiceId) {
    // The prefix is the parameter's name, so the value 42 gives "invoiceId::42"; renaming the
    // parameter changes the filter text.
    var filter = $"{nameof(invoiceId)}::{invoiceId}";
    Mvm.ActivatePageAndSearch(Mvm.InvoicesViewModel, filter);
  }

  private void GoToCustomer(object customerNumber) {
    var filter = $"{nameof(customerNumber)}::{customerNumber}";
    Mvm.ActivatePageAndSearch(Mvm.CustomerViewModel, filter);
  }

  private void GoToParcel(object parcelnumber) {
    // The prefix is the lowercase "parcelnumber", taken from this parameter's spelling.
    var filter = $"{nameof(parcelnumber)}::{parcelnumber}";
    Mvm.ActivatePageAndSearch(Mvm.ParcelsViewModel, filter);
  }
}
