/*
 * Customer entity that also serves as a bindable view model. It holds address and tax data, its
 * price tables and surcharges, parcels not yet invoiced, invoices and credits, a reference to an
 * intermediary customer and a collection of customers. The collection properties are virtual and
 * raise change notification when they are replaced. Identity is the string Id alone, used both as
 * the key and in Equals.
 */
using BelteTia.ViewModels;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Utilities;

namespace BelteTia.Model
{
    public class Customer : BaseViewModel
    {
        [Key]
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Joins first and last name and trims, so a missing part leaves no stray space; when both
        /// are null the result is empty.
        /// </summary>
        public string Name { get => (FirstName + " " + LastName).Trim(); }
        /// <summary>
        /// Built from FirstName only and passed through the file-name cleaner; an empty string
        /// replaces a null result.
        /// </summary>
        public string NameForFile => StringUtility.RemoveIllegalCharactersFromFileName(FirstName) ?? "";
        public int CustomerNumber { get; set; }
        public string Uid { get; set; }
        public string Clerk { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Depot { get; set; }

        private Customer _intermediary;
        public Customer Intermediary { get => _intermediary; set => RaisePropertyChanged(ref _intermediary, value); }
        private ObservableCollection<Customer> _customers;
        public ObservableCollection<Customer> Customers { get => _customers; set => RaisePropertyChanged(ref _customers, value); }

        private ObservableCollection<Price> _prices;
        /// <summary>
        /// Each setter replaces and notifies the whole collection; changes to the items inside are
        /// left to the collection itself.
        /// </summary>
        public virtual ObservableCollection<Price> Prices { get => _prices; set => RaisePropertyChanged(ref _prices, value); }
        private ObservableCollection<IntermediaryPrice> _intermediaryPrices;
        public virtual ObservableCollection<IntermediaryPrice> IntermediaryPrices { get => _intermediaryPrices; set => RaisePropertyChanged(ref _intermediaryPrices, value); }

        private ObservableCollection<Surcharge> _surcharges;
        public virtual ObservableCollection<Surcharge> Surcharges { get => _surcharges; set => RaisePropertyChanged(ref _surcharges, value); }
        private ObservableCollection<ServicePrice> _servicePrices;
        public virtual ObservableCollection<ServicePrice> ServicePrices { get => _servicePrices; set => RaisePropertyChanged(ref _servicePrices, value); }
        private ObservableCollection<CustomServicePrice> _customServicePrices;
        public virtual ObservableCollection<CustomServicePrice> CustomServicePrices { get => _customServicePrices; set => RaisePropertyChanged(ref _customServicePrices, value); }
        private ObservableCollection<Parcel> _notInvoicedParcels;
        public virtual ObservableCollection<Parcel> NotInvoicedParcels { get => _notInvoicedParcels; set => RaisePropertyChanged(ref _notInvoicedParcels, value); }
        private ObservableCollection<Invoice> _invoices;
        public virtual ObservableCollection<Invoice> Invoices { get => _invoices; set => RaisePropertyChanged(ref _invoices, value); }

        // for Gutschrift
        private ObservableCollection<InvoiceService> _invoiceServices;
        public virtual ObservableCollection<InvoiceService> InvoiceServices { get => _invoiceServices; set => RaisePropertyChanged(ref _invoiceServices, value); }
        private ObservableCollection<Credit> _credits;
        public virtual ObservableCollection<Credit> Credits { get => _credits; set => RaisePropertyChanged(ref _credits, value); }

        private bool _isIntermediary;
        /// <summary>
        /// Also notifies IsNotIntermediary, which is its negation.
        /// </summary>
        public bool IsIntermediary { get => _isIntermediary; set { RaisePropertyChanged(ref _isIntermediary, value); OnPropertyChanged("IsNotIntermediary"); } }
        public bool IsNotIntermediary { get => !IsIntermediary; }

        public Tenant Tenant { get; set; }

        /// <summary>
        /// Two customers are equal when their Id strings match, whatever their other fields hold;
        /// any argument that is not a Customer, null included, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not Customer other) return false;
            return other.Id == Id;
        }
    }
}
