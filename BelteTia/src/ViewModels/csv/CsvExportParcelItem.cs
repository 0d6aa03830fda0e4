using FileHelpers;
using BelteTia.Utilities.FileHelper;
using System;

namespace BelteTia.ViewModels.csv
{
    /// <summary>
    /// Columns are written in declaration order, so adding or moving a field shifts every later
    /// column in the export.
    /// </summary>
    [FileHelpers.DelimitedRecord(";")]
    [FileHelpers.IgnoreFirst(1)]//here the number <= the number of lines to ignore in the header (in your case 1)
    public class CsvExportParcelItem
    {

        public string Depot;
        public int CustomerNumber; // KUNDENNUMMER INTERN
        public string CustomerName; // KUNDENNAME
        public string ParcelNumber; // AUFTRAGSNUMMER
        [FieldConverter(typeof(DateConverterDe))]
        public DateTime ParcelDate; // AUFTRAGSDATUM
        public double ParcelWeight; // GEWICHT
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal IgAmount; // PORTEO IG
        public string Services; // Weite Nebenleistungen Namen
        public string CustomServices; // Weite Nebenleistungen Namen
        /// <summary>
        /// Base services and custom services are kept as separate name and amount columns rather
        /// than one merged total.
        /// </summary>
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal ServicesAmount; // Weite Nebenleistungen Preis
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal CustomServicesAmount; // Weite Nebenleistungen Preis
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal Modification; // Gutschrift
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal Sum; // PORTEO GESAMT
        public string ParcelType; // SENDUNGSART
        public string AdditionalText; // ZUSATZ TEXT
        public int ProductNumber; // PRODUKTNUMMER
        public string CountryCode;
        public string Zip;
        public string City;
        public string Street;
        public string Name;
        /// <summary>
        /// The flags are plain ints, not bools, so the file carries numeric values instead of True
        /// or False.
        /// </summary>
        public int IsReturnParcel;
        public int IsGoodWillParcel;
        public int IsNewParcel;
    }
}
