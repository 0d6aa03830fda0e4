/*
 * Entity for a country, keyed by Code, with an old code, a name and a zone number.
 */
using System.ComponentModel.DataAnnotations;

namespace BelteTia.Model
{
    public class Country
    {
        [Key]
        public string Code { get; set; }

        public string OldCode { get; set; }

        public string Name { get; set; }

        public int Zone { get; set; }

    }
}
