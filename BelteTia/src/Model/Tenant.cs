/*
 * A tenant with its customers and the last invoice and credit numbers, stored as plain integers.
 */
using System.Collections.Generic;

namespace BelteTia.Model
{
    public class Tenant
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int LastInvoiceNumber { get; set; }
        public int LastCreditNumber { get; set; }
        public ICollection<Customer> Customers { get; set; }
    }
}
