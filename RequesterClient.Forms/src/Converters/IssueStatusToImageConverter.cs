/*
 * Maps an incident status to its status icon, implementing the Xamarin.Forms IValueConverter
 * directly over untyped objects. Open, undefined statuses and anything that is not an
 * IncidentStatus all show the pending icon.
 */
using System;
using Xamarin.Forms;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class IssueStatusToImageConverter : IValueConverter
    {
        #region IValueConverter implementation

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value or a value of another type, including a boxed int, falls back to the
            // pending icon instead of throwing.
            if (value == null || !(value is IncidentStatus))
            {
                return ImageResources.IconIncidentStatusPending;
            }

            var incidentStatus = (IncidentStatus)value;

            switch (incidentStatus)
            {
                case IncidentStatus.Open:
                    return ImageResources.IconIncidentStatusPending;

                case IncidentStatus.InProgress:
                    return ImageResources.IconIncidentInProgress;

                case IncidentStatus.Closed:
                    return ImageResources.IconIncidentStatusDone;

                // Integers cast to the enum without a defined name land here and also show
                // pending.
                default:
                    return ImageResources.IconIncidentStatusPending;
            }
        }


        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotImplementedException();
        }

        #endregion
    }
}
