using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    /// <summary>
    /// Turns a bound value into an automation id: a container's own id, else its text, or an empty id for null.
    /// </summary>
    public class AutomationIdContainerConverter : GenericValueConverter<object, string>
    {
        public override string Convert(object value, object parameter, CultureInfo culture)
        {
            return (value as IAutomationIdContainer)?.AutomationId ?? value?.ToString() ?? string.Empty;
        }
    }
}
