/*
 * A named surcharge amount tied to a customer and an invoice.
 */
namespace BelteTia.Model
{
    public class Surcharge
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Customer Customer { get; set; }
        public decimal Amount { get; set; }
        public Invoice Invoice { get; set; }
    }
}
