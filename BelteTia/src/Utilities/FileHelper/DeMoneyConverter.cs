/*
 * FileHelpers converter for money in German notation, e.g. "1.234,56" reads as 1234.56; null
 * passes through as null when reading and as an empty string when writing.
 */
using System.Globalization;
using System.Linq;
using FileHelpers;

namespace BelteTia.Utilities.FileHelper
{
    public class DeMoneyConverter : ConverterBase
    {
        public DeMoneyConverter() { }

        public override object StringToField(string from)
        {
            if (from == null) return null;
            return decimal.Parse(from, new CultureInfo("de-DE"));
        }

        public override string FieldToString(object fieldValue)
        {
            if (fieldValue == null) return string.Empty;
            // Writes up to three decimals after a comma, with no digit grouping.
            return ((decimal)fieldValue).ToString("##.###", new CultureInfo("de-DE"));
        }
    }
}
