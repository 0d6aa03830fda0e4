namespace BelteTia.Model
{
    /// <summary>
    /// Name and Type are free strings. Nothing here restricts Type to the listed values.
    /// </summary>
    public class Service
    {
        public int Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// In der Software verwendete Typenbezeichnung.
        /// Mögliche Typen: K = Kalkulation für Verrechnung, R = Rechnung für Kundenrechnung
        /// </summary>
        public string Type { get; set; }
    }
}
