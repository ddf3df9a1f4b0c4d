using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    /// <summary>
    /// Resolved actions are shown bold, like their brand colour in IncidentActionToFontColorConverter.
    /// </summary>
    public class IncidentActionToFontAttributeConverter : GenericValueConverter<IncidentAction, FontAttributes>
    {
        public override FontAttributes Convert(IncidentAction value, object parameter, CultureInfo culture)
        {
            return value == IncidentAction.Resolved ? FontAttributes.Bold : FontAttributes.None;
        }
    }
}
