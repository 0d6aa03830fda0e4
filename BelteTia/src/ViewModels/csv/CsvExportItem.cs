using FileHelpers;
using BelteTia.Utilities.FileHelper;
using System;

namespace BelteTia.ViewModels.csv
{
    /// <summary>
    /// Semicolon-separated with one header line skipped, the same layout as the other import and
    /// export records here.
    /// </summary>
    [FileHelpers.DelimitedRecord(";")]
    [FileHelpers.IgnoreFirst(1)]//here the number <= the number of lines to ignore in the header (in your case 1)
    public class CsvExportItem
    {



        /// <summary>
        /// Field order is column order, since FileHelpers writes public fields in declaration
        /// order; reordering changes the export layout.
        /// </summary>
        public int satzart;
        public int konto;
        public int gkonto;
        public string belegnr;
        [FieldConverter(typeof(DateConverterDe))]
        public DateTime belegdatum;
        public string buchsymbol;
        public string buchcode;
        public string prozent;
        public int steuercode;
        /// <summary>
        /// Amounts go through the German money converter, so the decimal separator follows that
        /// format rather than the current culture.
        /// </summary>
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal betrag;
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal steuer;
        public string text;
    }
}
