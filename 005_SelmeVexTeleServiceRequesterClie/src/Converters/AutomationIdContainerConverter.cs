using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    /// <summary>
    /// Turns a bound value into an automation id: its text, or an empty id for null.
    /// </summary>
    public class AutomationIdContainerConverter : GenericValueConverter<object, string>
    {
        public override string Convert(object value, object parameter, CultureInfo culture)
        {
            return value?.ToString() ?? string.Empty;
        }
    }
}
