/*
 * Maps one semicolon-separated billing row onto fields in declaration order, skipping the header.
 * The trailing numbers record each field's column index, so the field order must match the file.
 * Dates, weight and amount go through the converters named on each field.
 */
using FileHelpers;
using BelteTia.Utilities.FileHelper;
using System;

namespace BelteTia.ViewModels.csv
{
    [FileHelpers.DelimitedRecord(";")]
    [FileHelpers.IgnoreFirst(1)]//here the number <= the number of lines to ignore in the header (in your case 1)
    public class GlsData
    {
        public string depot;                    // 0
        public int kd_nr;                        // 1
        public string rech_nr;                   // 2
        [FileHelpers.FieldConverter(typeof(DateConverterDe))]
        public DateTime abrech_dat;              // 3
        public long Paketnummer;                   // 4
        [FileHelpers.FieldConverter(typeof(DateConverterDe))]
        public DateTime pak_dat;                 // 5
        [FileHelpers.FieldConverter(typeof(DoubleConverterDe))]
        public double abrech_gew;                // 6
        /// <summary>
        /// An empty amount or product number becomes 0; the other numeric and date fields have no
        /// such default.
        /// </summary>
        [FileHelpers.FieldNullValue(typeof(decimal), "0")]
        [FileHelpers.FieldConverter(typeof(DeMoneyConverter))]
        public decimal betrag;                   // 7
        public string zuschl_kz;                 // 8
        public string paket_art;                 // 9
        public string id_nr;                     // 10
        [FileHelpers.FieldNullValue(typeof(int), "0")]
        public int product_no;                   // 11
        public string empf_lkz;                 // 12
        public string empf_plz;                 // 13
        public string ort;                       // 14
        /// <summary>
        /// Optional quoting lets a street that contains a semicolon be enclosed in double quotes
        /// and still be read as one field.
        /// </summary>
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string strasse;                   // 15
        public string name;                      // 16
    }
}
