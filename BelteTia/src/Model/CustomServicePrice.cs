/*
 * Price for one service code, set for a single customer; Customer is marked required.
 */
using BelteTia.ViewModels;
using System.ComponentModel.DataAnnotations;

namespace BelteTia.Model
{
        public class CustomServicePrice
        {
            public int Id { get; set; }
            public string Code { get; set; }
            public decimal Price { get; set; }
            [Required]
            public Customer Customer { get; set; }
    }
}
