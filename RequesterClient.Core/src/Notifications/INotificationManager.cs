using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Notifications
{
    /// <summary>
    /// Notifications manager interface.
    /// </summary>
    public interface INotificationManager
    {
        
        /// <summary>
        /// Gets the copy of currently visible notifications.
        /// </summary>
        IEnumerable<Notification> CurrentDisplayedNotifications { get; }

        /// <summary>
        /// New notification received from the application.
        /// </summary>
        /// <param name="notification">Notification.</param>
        Task HandleNotification(Notification notification);

        /// <summary>
        /// In-app notification has been received.
        /// </summary>
        event System.EventHandler<Notification> NotificationReceived;

        /// <summary>
        /// In-app notification for incoming call has been received.
        /// </summary>
        event System.EventHandler<RemoteNotification> CallNotificationReceived;

        /// <summary>
        /// Notification has been dismissed.
        /// </summary>
        event System.EventHandler<Notification> NotificationDismissed;

        /// <summary>
        /// Dismisses the notification.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="shouldInvokeDismissAction">Should we execute notification's DismissalAction?</param>
        void DismissNotification(Notification notification, bool shouldInvokeDismissAction = true);

        /// <summary>
        /// Plays the audible alert for the given notification; the alert kind is one of the
        /// NotificationAlertType values.
        /// </summary>
        void PlayNotificationAlert(Notification notification);

        /// <summary>
        /// Takes the raw signalling payload as a string; parsing and dispatch happen in the
        /// implementation.
        /// </summary>
        void ProcessSignallingNotification(string notificationData);
    }
}
