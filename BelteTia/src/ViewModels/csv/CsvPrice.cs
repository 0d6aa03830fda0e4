/*
 * Describes one row of a semicolon-separated price list for FileHelpers. The header line is
 * skipped, and columns map to the fields in declaration order, so reordering the fields changes
 * which column each one reads. A row holds a key, depot, customer number and weight, then a block
 * of base prices per zone and an optional block of surrounding area prices.
 */
using FileHelpers;
using BelteTia.Utilities.FileHelper;

namespace BelteTia.ViewModels.csv
{
    [FileHelpers.DelimitedRecord(";")]
    [FileHelpers.IgnoreFirst(1)]//here the number <= the number of lines to ignore in the header (in your case 1)
    public class CsvPrice
    {
        public string Key;
        public string Depot;
        public long KndNr;
        /// <summary>
        /// An empty weight cell becomes 0 instead of failing the row.
        /// </summary>
        [FieldNullValue(typeof(double), "0")]
        [FieldConverter(typeof(DoubleConverterDe))]
        public double Gewicht;
        #region Base Prices
        /// <summary>
        /// Empty base price cells are read as 0 through the null value, so every base price field
        /// always holds a number.
        /// </summary>
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal A; // Zone 1
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal D;  // Zone 1
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Zone2;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Zone3;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Zone4;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Zone5;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Zone6;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Zone7;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal Zone8;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldNullValue(typeof(decimal), "0")]
        public decimal T;
        #endregion
        #region Surrounding Area Prices
        /// <summary>
        /// FileHelpers accepts optional fields only at the end of a record, so this block must stay
        /// after T. Rows may stop after T, and the missing columns are left without a value. VA
        /// alone declares a null value of 0; the other optional fields declare none.
        /// </summary>
        [FieldOptional]
        [FieldNullValue(typeof(decimal), "0")]
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal? VA;

        [FieldOptional]
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal? VD;

        [FieldOptional]
        [FieldConverter(typeof(DeMoneyConverter))]
        public decimal? VZone2;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldOptional]
        public decimal? VZone3;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldOptional]
        public decimal? VZone4;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldOptional]
        public decimal? VZone5;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldOptional]
        public decimal? VZone6;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldOptional]
        public decimal? VZone7;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldOptional]
        public decimal? VZone8;
        [FieldConverter(typeof(DeMoneyConverter))]
        [FieldOptional]
        public decimal? VT;
        #endregion
    }
}
