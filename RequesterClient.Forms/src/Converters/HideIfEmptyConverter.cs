/*
 * Yields visibility for a text: a null or empty string hides the element, and any other string
 * shows it, even one made only of whitespace.
 */
using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class HideIfEmptyConverter : GenericValueConverter<string, bool>
    {
        public override bool Convert(string value, object parameter, CultureInfo culture)
        {
            if (String.IsNullOrEmpty(value))
            {
                return false;
            }

            return true;
        }
    }
}
