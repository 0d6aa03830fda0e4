namespace BelteTia.ViewModels.csv
{
    [FileHelpers.DelimitedRecord(";")]
    [FileHelpers.IgnoreFirst(1)]//here the number <= the number of lines to ignore in the header (in your case 1)
    public class CsvCountry
    {
        public string Code;
        /// <summary>
        /// An empty zone cell reads as zero rather than failing the whole import, so a zero zone
        /// means the file gave none.
        /// </summary>
        [FileHelpers.FieldNullValue(typeof(int), "0")]
        public int Zone;
    }
}
