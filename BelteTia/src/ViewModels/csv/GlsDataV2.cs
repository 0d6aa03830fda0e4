/*
 * Maps one row of a second semicolon-separated billing layout onto fields in declaration order,
 * skipping the header. Every column may or may not be wrapped in double quotes, so quoted and
 * unquoted exports both parse, and a quoted value may contain semicolons. Unlike GlsData, the
 * parcel number goes through LongConverterDe and the net amount through DecimalConverterDe.
 */
using FileHelpers;
using BelteTia.Utilities.FileHelper;
using System;

namespace BelteTia.ViewModels.csv
{
    [FileHelpers.DelimitedRecord(";")]
    [FileHelpers.IgnoreFirst(1)]//here the number <= the number of lines to ignore in the header (in your case 1)
    public class GlsDataV2
    {
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string PickUp_Loc;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Kontakt_ID;
        /// <summary>
        /// An empty customer number becomes 0, as do empty weight and net amount below. The two
        /// date fields have no default for empty cells.
        /// </summary>
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        [FieldNullValue(typeof(int), "0")]
        public int Gepard_Kundennr;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Beleg_Nr;
        [FieldConverter(typeof(DateConverterDe))]
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public DateTime Beleg_Datum;
        [FieldConverter(typeof(LongConverterDe))]
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public long Paketnummer;
        [FieldConverter(typeof(DateConverterDe))]
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public DateTime Datum;
        [FieldConverter(typeof(DoubleConverterDe))]
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        [FieldNullValue(typeof(double), "0")]
        public double Abr_Gewicht;
        [FieldConverter(typeof(DecimalConverterDe))]
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Nettobetrag;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Artikel_Nr;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Bezeichnung;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Referenzen_pro_Paket;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Empfänger_Land;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Empfänger_PLZ;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Empfänger_Ort;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Empfänger_Straße;
        /// <summary>
        /// Here the house number is its own column, while GlsData carries the whole street in one
        /// field.
        /// </summary>
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Empfänger_Hausnummer;
        [FieldQuoted('"', QuoteMode.OptionalForBoth)]
        public string Empfängername;
    }
}
