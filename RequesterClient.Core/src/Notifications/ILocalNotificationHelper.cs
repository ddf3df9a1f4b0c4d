/*
 * Declares on-device notification handling: the badge count, showing a Notification, playing and
 * stopping an alert with optional vibration, and showing or dismissing a call invite notification.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Notifications
{
    public interface ILocalNotificationHelper
    {
        int Badge { get; set; }

        void ShowAsLocalNotification(Notification notification);

        void PlayNotificationAlert(NotificationAlertType alertType, bool vibrate);

        void StopNotificationAlert();

        void ShowLocalInviteToCallNotification(RemoteNotification notification);

        void DismissLocalCallNotification();
    }
}
