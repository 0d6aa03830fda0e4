/*
 * FileHelpers converter for whole numbers in German culture.
 */
using System.Globalization;
using System.Linq;
using FileHelpers;

namespace BelteTia.Utilities.FileHelper
{
    public class LongConverterDe : ConverterBase
    {
        public LongConverterDe() { }

        public override object StringToField(string from)
        {
            // Only plain integer text parses; anything else gives 0 instead of an error, including
            // empty or null text and grouped digits.
            if (long.TryParse(from, NumberStyles.Integer, new CultureInfo("de-DE"), out var result))
            {
                return result;
            }
            else
            {
                return 0L;
            }
        }

        public override string FieldToString(object fieldValue)
        {
            // Writes plain digits with no grouping.
            return ((long)fieldValue).ToString("D", new CultureInfo("de-DE"));
        }
    }
}
