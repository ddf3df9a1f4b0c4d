using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    /// <summary>
    /// True when the enum value's name equals the converter parameter (e.g. ConverterParameter=Line).
    /// </summary>
    public class EnumBoolConverter : GenericValueConverter<Enum, bool>
    {
        public override bool Convert(Enum value, object parameter, CultureInfo culture)
        {
            return value != null && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.Ordinal);
        }
    }
}
