/*
 * Picks the AR button icon from a boolean: true gives the normal AR icon and false the disabled
 * one. A null or non-bool value throws when it is unboxed.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class ArButtonEnabledConverter : GenericValueConverter<object, string>
    {
        public override string Convert(object value, object parameter, CultureInfo culture)
        {
            var result = (bool)value
                ? ImageResources.IconAr
                : ImageResources.IconARDisabled;

            return result;
        }
    }
}
