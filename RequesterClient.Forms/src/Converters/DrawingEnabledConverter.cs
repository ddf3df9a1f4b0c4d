/*
 * Picks the draw tool icon from a flag. Note the order: true gives the disabled draw icon and
 * false the normal draw icon.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class DrawingEnabledConverter : GenericValueConverter<bool, string>
    {
        public override string Convert(bool value, object parameter, CultureInfo culture)
        {
            var result = (bool)value
                ? ImageResources.IconEditDrawDisabled
                : ImageResources.IconEditDraw;

            return result;
        }
    }
}
