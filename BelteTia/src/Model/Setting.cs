/*
 * A name-value pair keyed by its name, so each name has one stored value.
 */
using System.ComponentModel.DataAnnotations;

namespace BelteTia.Model
{
    public class Setting
    {
        [Key] 
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
