/*
 * Turns a count into visibility: any non-zero count, negative ones included, is visible and zero
 * is hidden. A boolean true parameter inverts this.
 */
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class CountToVisibilityConverter : GenericValueConverter<int, bool>
    {
        public override bool Convert(int value, object parameter, CultureInfo culture)
        {
            var negated = false;
            // A parameter that is not a boxed bool, such as the string "True", is ignored and
            // leaves the result unnegated.
            if (parameter is bool)
            {
                negated = (bool)parameter;
            }

            var result = value != 0;
            return negated ? !result : result;
        }

        public override int ConvertBack(bool value, object parameter, CultureInfo culture)
        {
            // Converting back is unsupported, so only one-way bindings can use this converter.
            throw new NotImplementedException();
        }
    }
}
