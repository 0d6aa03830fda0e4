using System.ComponentModel.DataAnnotations;

namespace BelteTia.Model
{
    /// <summary>
    /// Mögliche Codierungen mit dem dazugehörigen Betrag
    /// Neue GLS-Codierung mit | zusätzlich möglich
    /// </summary>
    public class ServicePrice
    {
        /// <summary>
        /// Each entry belongs to exactly one customer, so the same Code can carry a different price
        /// per customer.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Codierung Zusatzleistung
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Preis der Zusatzleistung in Euro
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// Neue Codierung der Zusatzleistung ab GLS-Umstellung
        /// </summary>
        public string NewCodes { get; set; }

        /// <summary>
        /// Kunde für den die Zusatzleistung gilt.
        /// </summary>
        [Required]
        public Customer Customer { get; set; }
    }
}
