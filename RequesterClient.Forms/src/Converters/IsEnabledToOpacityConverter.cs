/*
 * Turns an enabled flag into an opacity: disabled elements are drawn at half opacity (0.5) and
 * enabled ones fully opaque (1.0).
 */
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class IsEnabledToOpacityConverter : GenericValueConverter<bool, double>
    {
        public override double Convert(bool value, object parameter, CultureInfo culture)
        {
            if (!value)
            {
                return 0.5;
            }

            return 1.0;
        }
    }
}
