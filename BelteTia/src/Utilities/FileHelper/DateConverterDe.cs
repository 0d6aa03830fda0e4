/*
 * FileHelpers field converter for German dates: it trims the text, reads it only in exact
 * dd.MM.yyyy form and writes it in the de-AT short date pattern.
 */
using System;
using System.Globalization;
using System.Linq;
using FileHelpers;

namespace BelteTia.Utilities.FileHelper
{
    public class DateConverterDe : ConverterBase
    {
        public DateConverterDe(){}

        public override object StringToField(string from)
        {
          
          var ci = new CultureInfo("de-De");
          // Any other layout throws a FormatException.
          return DateTime.ParseExact(from.Trim(), "dd.MM.yyyy", ci);
            
        }

        public override string FieldToString(object fieldValue)
        {
            return ((DateTime) fieldValue).ToString("d", new CultureInfo("de-AT"));
        }
    }
}
