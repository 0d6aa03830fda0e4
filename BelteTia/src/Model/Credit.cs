/*
 * Credit note model that a view can bind to. It holds header totals, parcel counts and sums per
 * category, surcharge amounts, a snapshot of the customer's fields and status flags, and it
 * derives display text from the stored values. CreditNumber and CreditDate feed CreditInfo, so
 * their setters also announce the derived names. The other computed properties, GlsSum and
 * CreditServicesFormatted, are read on demand and announce nothing when their collections change.
 */
using BelteTia.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace BelteTia.Model
{
    public class Credit : BaseViewModel
    {
        public int CreditId { get; set; }
        private int _creditNumber;
        /// <summary>
        /// Setting the number also notifies CreditInfo and CreditNumberFormatted, because both
        /// build their text from it.
        /// </summary>
        public int CreditNumber { get => _creditNumber; set { RaisePropertyChanged(ref _creditNumber, value); OnPropertyChanged("CreditInfo"); OnPropertyChanged("CreditNumberFormatted"); } }
        /// <summary>
        /// Puts a dash after the first four digits when the number has more than four, e.g.
        /// 12345678 becomes 1234-5678; shorter numbers are returned unchanged.
        /// </summary>
        public string CreditNumberFormatted
        {
            get
            {
                if (CreditNumber.ToString().Length > 4)
                {
                    return $"{CreditNumber.ToString().Substring(0, 4)}-{CreditNumber.ToString().Substring(4, CreditNumber.ToString().Length - 4)}";
                }
                else return CreditNumber.ToString();
            }
        }
        /// <summary>
        /// The formatted number, then the credit date as day.month.year.
        /// </summary>
        public string CreditInfo { get => string.Format("{0} - {1:dd.MM.yyyy}", CreditNumberFormatted, CreditDate); }
        public Customer Customer { get; set; }
        public string InvoiceType { get => "Gutschrift"; }
        public decimal NetSum { get; set; }
        /// <summary>
        /// Returns NetSum unchanged.
        /// </summary>
        public decimal NetSumInclClimaProtect { get => NetSum; }
        /// <summary>
        /// Sum of GlsAmount over Parcels, or 0 when Parcels is null.
        /// </summary>
        public decimal GlsSum { get => Parcels?.Sum(x => x.GlsAmount) ?? 0; }
        public decimal NetSumInclSurcharges { get; set; }
        public decimal Vat { get; set; }
        public decimal VatAmount { get; set; }
        public decimal GrossSum { get; set; }
        private DateTime _creditDate;
        /// <summary>
        /// Also notifies CreditInfo, which shows this date.
        /// </summary>
        public DateTime CreditDate { get => _creditDate; set { RaisePropertyChanged(ref _creditDate, value); OnPropertyChanged("CreditInfo"); } }
        public string ParcelDateA { get; set; }
        public int ParcelCountA { get; set; }
        public decimal ParcelSumA { get; set; }
        public string ParcelDateD { get; set; }
        public int ParcelCountD { get; set; }
        public decimal ParcelSumD { get; set; }
        public string ParcelDateI { get; set; }
        public int ParcelCountI { get; set; }
        public decimal ParcelSumI { get; set; }
        public decimal EcoSurchargeSum { get; set; }
        public decimal TollSurchargeSum { get; set; }
        public decimal TollSurchargeAmount { get; set; }
        public decimal ServiceSurchargeSum { get; set; }
        public ObservableCollection<Parcel> Parcels { get; set; }
        public ObservableCollection<Surcharge> Surcharges { get; set; }
        public ObservableCollection<InvoiceService> CreditServices { get; set; }
        public decimal CreditServicesSum { get; set; }
        public string CreditServicesFormatted
        {
            get
            {
                // Returns an empty string for a null or empty list; otherwise returns the service
                // codes joined with the " ," separator.
                if (CreditServices == null) return "";
                if (!CreditServices.Any()) return "";
                return string.Join(" ,", CreditServices.Select(x => x.Code));
            }
        }
        private bool _isPrinted;
        public bool IsPrinted { get => _isPrinted; set => RaisePropertyChanged(ref _isPrinted, value); }
        private bool _isPaid;
        public bool IsPaid { get => _isPaid; set => RaisePropertyChanged(ref _isPaid, value); }
        private bool _isCanceled;
        public bool IsCanceled { get => _isCanceled; set => RaisePropertyChanged(ref _isCanceled, value); }
        public string CustomerName { get; set; }
        public string CustomerAddress { get; set; }
        public string CustomerZip { get; set; }
        public string CustomerCity { get; set; }
        public string CustomerNumber { get; set; }
        public string CustomerUid { get; set; }
        public string Clerk { get; set; }
    }
}
