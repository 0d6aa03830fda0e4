/*
 * Describes one parcel: depot and customer number, recipient address, weight, dates and booked
 * services, with links to customer, invoice and credit. Sum totals IgAmount, ServicesAmount and
 * CustomServicesAmount, while GlsAmount is summed separately from ParcelServices. Computed members
 * marked NotMapped are left out of database mapping; CustomerName and CustomerIdentifier prefer
 * the parcel's own customer and fall back to the invoice's customer, giving null when both are
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.RegularExpressions;
using BelteTia.ViewModels;

namespace BelteTia.Model
{
    public class Parcel : BaseViewModel
    {
        private string _customServices;
        private decimal _customServicesAmount;
        private bool _isReturnParcel;
        private bool _isGoodWillParcel;
        private decimal _modification;

        public int Id { get; set; }
        public string Depot { get; set; }
        public int CustomerNumber { get; set; }

        /// <summary>
        /// Depot and customer number are joined with no separator: depot "AB" and number 12 give
        /// "AB12".
        /// </summary>
        [NotMapped]
        public string CustomerKey => $"{Depot}{CustomerNumber}";

        public Customer Customer { get; set; }

        public string CustomerName => Customer?.Name ?? Invoice?.Customer?.Name;
        public Invoice Invoice { get; set; }
        public Credit Credit { get; set; }

        [NotMapped]
        public string CustomerIdentifier => Customer?.Id ?? Invoice?.Customer?.Id;
        public string InvoiceNumber { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string ParcelNumber { get; set; }
        public DateTime ParcelDate { get; set; }
        public double ParcelWeight { get; set; }

        [NotMapped]
        public decimal GlsAmount
        {
            // Sum of GlsPrice over the parcel services, 0 when ParcelServices is null.
            get { return ParcelServices?.Sum(x => x.GlsPrice) ?? 0; }
        }

        public decimal IgAmount { get; set; }

        public string Services
        {
            get
            {
                return GetParcelServices();
            }
        }

        private string GetParcelServices()
        {
            // Names equal to "#" are skipped and duplicates removed before joining with no
            // separator; a null collection yields an empty string.
            var names = ParcelServices?.Where(x => x.Name != "#").Select(m => m.Name).Distinct() ?? new List<string>();
            var result = string.Join("", names);
            // With more than one "R" in the joined text, every R is removed and one appended:
            // names "R", "A", "RB" give "RARB", which becomes "ABR"; a single R stays where it is.
            if (Regex.Matches(result,"R").Count > 1) result = Regex.Replace(result, "R", "") + "R";
            return result;
        }

        public ObservableCollection<ParcelService> ParcelServices { get; set; }
        public string CustomServices
        {
            get => _customServices;
            set => RaisePropertyChanged(ref _customServices, value);
        }

        public decimal ServicesAmount { get; set; }

        public decimal CustomServicesAmount
        {
            get => _customServicesAmount;
            set => RaisePropertyChanged(ref _customServicesAmount, value);
        }

        public decimal Modification
        {
            get => _modification;
            set => RaisePropertyChanged(ref _modification, value);
        }

        /// <summary>
        /// GlsAmount and Modification are not part of this total.
        /// </summary>
        public decimal Sum => IgAmount + ServicesAmount + CustomServicesAmount;

        public string ParcelType { get; set; }
        public string AdditionalText { get; set; }
        public int ProductNumber { get; set; }

        /// <summary>
        /// Country code and zip are joined with no space, so "AT" and "1234" give "AT1234"; null
        /// parts concatenate as empty text.
        /// </summary>
        [NotMapped]
        public string Address => Name + ", " + Street + ", " + CountryCode + Zip + " " + City;

        /// <summary>
        /// ISO Bezeichnung des Landes
        /// </summary>
        public string CountryCode { get; set; }

        public string Zip { get; set; }

        public string City { get; set; }

        public string Street { get; set; }

        public string Name { get; set; }

        public bool IsReturnParcel
        {
            get => _isReturnParcel;
            set => RaisePropertyChanged(ref _isReturnParcel, value);
        }

        public bool IsGoodWillParcel
        {
            get => _isGoodWillParcel;
            set => RaisePropertyChanged(ref _isGoodWillParcel, value);
        }

        public bool IsNewParcel { get; set; }
    }
}
