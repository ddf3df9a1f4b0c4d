using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    /// <summary>
    /// True when the enum value's name differs from the converter parameter.
    /// </summary>
    public class EnumInverseBoolConverter : EnumBoolConverter
    {
        public override bool Convert(System.Enum value, object parameter, CultureInfo culture)
        {
            return !base.Convert(value, parameter, culture);
        }
    }
}
