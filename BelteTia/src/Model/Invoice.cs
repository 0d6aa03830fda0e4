/*
 * Holds one invoice for display and binding: number and date, links to customer and credit, net,
 * VAT and gross totals, per-group parcel sums, surcharge sums and status flags. The stored totals
 * are set from outside, and nothing in this class derives one from another. Read-only texts such
 * as InvoiceInfo, InvoiceNumberFormatted and InvoiceType are computed on each read, so the setters
 * of their inputs raise change notifications for them by name. GlsSum and InvoiceServicesFormatted
 * walk the Parcels and InvoiceServices collections and treat a null collection as zero or empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using BelteTia.ViewModels;

namespace BelteTia.Model
{
    public class Invoice : BaseViewModel
    {
        private int _invoiceNumber;
        private DateTime _invoiceDate;
        private bool _isPrinted;
        private bool _isPaid;
        private bool _isCanceled;
        private decimal _netSum;
        private decimal _netSumInclSurcharges;
        private decimal _netSumInclClimaProtect;
        private decimal _vatAmount;
        private decimal _grossSum;
        private decimal _parcelSumA;
        private decimal _parcelSumD;
        private decimal _parcelSumI;
        private decimal _ecoSurchargeSum;
        private decimal _climaProtectAmount;
        private decimal _climaProtectSurcharge;
        private decimal _tollSurchargeSum;
        private decimal _serviceSurchargeSum;

        public int InvoiceId { get; set; }

        public int InvoiceNumber
        {
            get => _invoiceNumber;
            set
            {
                RaisePropertyChanged(ref _invoiceNumber, value);
                // InvoiceInfo and InvoiceNumberFormatted have no setters, so their dependence on
                // the number is announced here by name; without these calls bound views keep
                // showing the old text.
                OnPropertyChanged("InvoiceInfo");
                OnPropertyChanged("InvoiceNumberFormatted");
            }
        }

        public string InvoiceNumberFormatted
        {
            get
            {
                // A number longer than four characters gets a hyphen after the fourth, so 12345678
                // gives "1234-5678"; 123 or 1234 are returned unchanged.
                if (InvoiceNumber.ToString().Length > 4)
                {
                    var first4 = InvoiceNumber.ToString().Substring(0, 4);
                    var rest = InvoiceNumber.ToString();
                    return first4 + "-" + rest.Substring(4, rest.Length - 4);
                }

                return InvoiceNumber.ToString();
            }
        }

        /// <summary>
        /// Formatted number plus the date as day.month.year; the InvoiceNumber and InvoiceDate
        /// setters raise its notification.
        /// </summary>
        public string InvoiceInfo => $"{InvoiceNumberFormatted} - {InvoiceDate:dd.MM.yyyy}";

        /// <summary>
        /// Only a negative net sum yields the cancellation label; zero and positive sums count as a
        /// regular invoice.
        /// </summary>
        public string InvoiceType => NetSum < 0 ? "Storno zu Rechnung" : "Rechnung";

        public Customer Customer { get; set; }

        public Credit Credit { get; set; }

        public decimal NetSum
        {
            get => _netSum;
            set => RaisePropertyChanged(ref _netSum, value);
        }

        public decimal GlsSum
        {
            // Summed over the parcels' GlsAmount on every read, 0 when Parcels is null or empty;
            // being computed, it raises no notification when parcels change.
            get { return Parcels?.Sum(x => x.GlsAmount) ?? 0; }
        }

        public decimal NetSumInclSurcharges
        {
            get => _netSumInclSurcharges;
            set => RaisePropertyChanged(ref _netSumInclSurcharges, value);
        }

        public decimal NetSumInclClimaProtect
        {
            get => _netSumInclClimaProtect;
            set => RaisePropertyChanged(ref _netSumInclClimaProtect, value);
        }

        public decimal ClimaProtectSurcharge
        {
            get => _climaProtectSurcharge;
            set => RaisePropertyChanged(ref _climaProtectSurcharge, value);
        }

        /// <summary>
        /// Multiplies the stored fraction by 100: 0.05 gives "5.00%", since decimal multiplication
        /// keeps the two decimal places, and the separator follows the current culture.
        /// </summary>
        public string ClimaProtectFormatted => $"{ClimaProtectSurcharge * 100}%";

        /// <summary>
        /// Mehrwertsteuersatz
        /// </summary>
        public decimal Vat { get; set; }

        /// <summary>
        /// Mehrwertsteuerbetrag
        /// </summary>
        public decimal VatAmount
        {
            get => _vatAmount;
            set => RaisePropertyChanged(ref _vatAmount, value);
        }

        /// <summary>
        /// Nettosumme + Mehrwertsteuerbetrag = Rechnungsbetrag
        /// </summary>
        public decimal GrossSum
        {
            // Stored as set; nothing here recomputes it when NetSum or VatAmount changes.
            get => _grossSum;
            set => RaisePropertyChanged(ref _grossSum, value);
        }

        /// <summary>
        /// = Datum der ersten Sendung
        /// </summary>
        public DateTime InvoiceDate
        {
            get => _invoiceDate;
            set
            {
                RaisePropertyChanged(ref _invoiceDate, value);
                // InvoiceInfo shows the date, so it is refreshed alongside it.
                OnPropertyChanged("InvoiceInfo");
            }
        }

        public string ParcelDateA { get; set; }
        public int ParcelCountA { get; set; }

        public decimal ParcelSumA
        {
            get => _parcelSumA;
            set => RaisePropertyChanged(ref _parcelSumA, value);
        }

        public string ParcelDateD { get; set; }
        public int ParcelCountD { get; set; }

        public decimal ParcelSumD
        {
            get => _parcelSumD;
            set => RaisePropertyChanged(ref _parcelSumD, value);
        }

        public string ParcelDateI { get; set; }
        public int ParcelCountI { get; set; }

        public decimal ParcelSumI
        {
            get => _parcelSumI;
            set => RaisePropertyChanged(ref _parcelSumI, value);
        }

        public decimal EcoSurchargeSum
        {
            get => _ecoSurchargeSum;
            set => RaisePropertyChanged(ref _ecoSurchargeSum, value);
        }

        public decimal ClimaProtectAmount
        {
            get => _climaProtectAmount;
            set => RaisePropertyChanged(ref _climaProtectAmount, value);
        }

        public decimal TollSurchargeSum
        {
            get => _tollSurchargeSum;
            set => RaisePropertyChanged(ref _tollSurchargeSum, value);
        }


        /// <summary>
        /// Unlike TollSurchargeSum this raises no change notification.
        /// </summary>
        public decimal TollSurchargeAmount { get; set; }

        public decimal ServiceSurchargeSum
        {
            get => _serviceSurchargeSum;
            set => RaisePropertyChanged(ref _serviceSurchargeSum, value);
        }

        public ObservableCollection<Parcel> Parcels { get; set; }
        public ObservableCollection<Surcharge> Surcharges { get; set; }
        public ObservableCollection<InvoiceService> InvoiceServices { get; set; }
        public decimal InvoiceServicesSum { get; set; }

        public string InvoiceServicesFormatted
        {
            get
            {
                // Null and empty both give an empty string; otherwise codes are joined with " ,"
                // as written, so X and Y give "X ,Y".
                if (InvoiceServices == null) return "";
                if (!InvoiceServices.Any()) return "";
                return string.Join(" ," ,InvoiceServices.Select(x => x.Code));
            }
        }

        public bool IsPrinted
        {
            get => _isPrinted;
            set => RaisePropertyChanged(ref _isPrinted, value);
        }

        public bool IsPaid
        {
            get => _isPaid;
            set => RaisePropertyChanged(ref _isPaid, value);
        }

        public bool IsCanceled
        {
            get => _isCanceled;
            set => RaisePropertyChanged(ref _isCanceled, value);
        }

        /// <summary>
        /// Customer details kept as plain strings on the invoice, apart from the Customer
        /// reference; nothing here fills them from it.
        /// </summary>
        public string CustomerName { get; set; }
        public string CustomerAddress { get; set; }
        public string CustomerZip { get; set; }
        public string CustomerCity { get; set; }
        public string CustomerNumber { get; set; }
        public string CustomerUid { get; set; }
        public string Clerk { get; set; }
    }
}
