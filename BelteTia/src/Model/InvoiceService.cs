/*
 * Links a service code and price to a customer and an invoice; Invoice.InvoiceServicesFormatted
 * joins these codes.
 */
namespace BelteTia.Model
{
    public class InvoiceService
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public decimal Price { get; set; }
        public Customer Customer { get; set; }
        public Invoice Invoice { get; set; }
    }
}
