/*
 * Negates a boolean for a binding. Converting back is not supported and throws.
 */
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class InverseBoolConverter : GenericValueConverter<bool, bool>
    {
        public override bool Convert(bool value, object parameter, CultureInfo culture)
        {
            return !value;
        }

        public override bool ConvertBack(bool value, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
