namespace BelteTia.ViewModels.csv
{
    /// <summary>
    /// Customer list import, semicolon-separated with one header line skipped.
    /// </summary>
    [FileHelpers.DelimitedRecord(";")]
    [FileHelpers.IgnoreFirst(1)]//here the number <= the number of lines to ignore in the header (in your case 1)
    public class GlsCustomer
    {
        public string Key;
        /// <summary>
        /// An empty internal customer number becomes zero instead of failing the row.
        /// </summary>
        [FileHelpers.FieldNullValue(typeof(int), "0")]
        public int KundenNummerIntern;
        public string UID;
        public string Sachbearbeiter;
        public string Vorname;
        public string Nachname;
        public string Adresse;
        public string Ort;
        public string PLZ;
        public string Land;
        public string Depot;
    }
}
