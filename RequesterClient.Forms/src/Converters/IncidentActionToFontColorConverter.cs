/*
 * Colors an incident action's text: the Resolved action gets the brand primary color and every
 * other action gets the default subtext color.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class IncidentActionToFontColorConverter : GenericValueConverter<IncidentAction, Xamarin.Forms.Color>
    {
        public override Xamarin.Forms.Color Convert(IncidentAction value, object parameter, CultureInfo culture)
        {
            var result = value == IncidentAction.Resolved
                ? ColorResources.BrandPrimaryColor
                : ColorResources.DefaultSubtextColor;

            return result;
        }
    }
}
