/*
 * Splits a "identifier::filter" string into its two parts.
 */
using System;

namespace BelteTia.Utilities
{
    public class IdentityFilter
    {
        public IdentityFilter(string filter)
        {
            // A null or empty filter leaves both properties null.
            if (string.IsNullOrEmpty(filter))
                return;
            string[] separators = new[]
            {
                "::"
            };
            // Empty pieces are dropped, so "::abc" gives only Filter "abc". Pieces after the
            // second are ignored.
            string[] strings = filter.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if (strings?.Length > 1)
            {
                Identifier = strings[0];
                Filter = strings[1];
            }
            else if (strings?.Length == 1) Filter = strings[0];
        }
        public string Filter { get; init; }
        public string Identifier { get; init; }
    }
}
