/*
 * Decides whether a notification bar shows a close button. Local notifications for lost internet,
 * lost backend connection, server logout and the open-settings prompt hide it. Every other
 * notification shows it, including null and non-local ones.
 */
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class NotificationBarCloseButtonVisibilityConverter : GenericValueConverter<Notification, bool> {
        public override bool Convert(Notification value, object parameter, CultureInfo culture) {
            if (value is LocalAppNotification localNotification)
                switch (localNotification.Type) {
                    case LocalAppNotificationType.LostInternetConnection:
                    case LocalAppNotificationType.BackendConnectionLost:
                    case LocalAppNotificationType.ServerLogout:
                    case LocalAppNotificationType.NotificationOpenSettings:
                        return false;
                }

            return true;
        }
    }
}
