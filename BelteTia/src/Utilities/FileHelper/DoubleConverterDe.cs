/*
 * FileHelpers converter for doubles in German notation: it parses with a comma as decimal
 * separator and writes the fixed-point "F" format, e.g. 2.5 as "2,50".
 */
using System.Globalization;
using System.Linq;
using FileHelpers;

namespace BelteTia.Utilities.FileHelper
{
    public class DoubleConverterDe : ConverterBase
    {
        public DoubleConverterDe() { }

        public override object StringToField(string from)
        {
            return double.Parse(from, new CultureInfo("de-DE"));
        }

        public override string FieldToString(object fieldValue)
        {
            return ((double) fieldValue).ToString("F", new CultureInfo("de-DE"));
        }
    }
}
