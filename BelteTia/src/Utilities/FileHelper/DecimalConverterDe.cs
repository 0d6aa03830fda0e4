/*
 * FileHelpers converter for decimals in German notation; output uses the fixed-point "F" format,
 * e.g. 1234.5 becomes "1234,50".
 */
using System.Globalization;
using System.Linq;
using FileHelpers;

namespace BelteTia.Utilities.FileHelper
{
    public class DecimalConverterDe : ConverterBase
    {
        public DecimalConverterDe() { }

        public override object StringToField(string from)
        {
            // Throws on null or unparsable text.
            return decimal.Parse(from, new CultureInfo("de-DE"));
        }

        public override string FieldToString(object from)
        {
            return ((decimal)from).ToString("F", new CultureInfo("de-DE"));
        }
    }
}
