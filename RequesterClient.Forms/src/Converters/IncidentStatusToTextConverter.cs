/*
 * Maps an incident status to its localized label from the app resources, in upper case, so a bound
 * status value can be shown as text.
 */
using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class IncidentStatusToTextConverter : GenericValueConverter<IncidentStatus, string>
    {
        /// <summary>
        /// Labels are upper-cased with the current culture. Unknown statuses yield an empty string.
        /// </summary>
        public override string Convert(IncidentStatus value, object parameter, CultureInfo culture)
        {
            // Neither the culture argument nor the parameter is used, so a binding's culture does
            // not affect the case conversion.
            switch (value)
            {
                case IncidentStatus.Open:
                    return AppResources.IncidentStateOpen.ToUpper();
                case IncidentStatus.InProgress:
                    return AppResources.IncidentStateInProgress.ToUpper();
                case IncidentStatus.Closed:
                    return AppResources.IncidentStateClosed.ToUpper();
                // Also catches integers cast to IncidentStatus that match no named member.
                default:
                    return String.Empty;
            }
        }
    }
}
