/*
 * Receives Firebase Cloud Messaging pushes and token refreshes. OnMessageReceived parses the
 * "data" entry into a RemoteNotification, lays the FCM title and body over it when present, and
 * hands it to HandleNotification. That method ensures app setup and unregisters from push when no
 * credentials are stored. It also drops incoming-call pushes 30 seconds old or older and, while
 * the app is in the background, starts BackgroundService with an action chosen by notification
 * type and the payload data as extras. Every notification that gets past these checks then goes to
 * the shared notification manager, whether or not a background service was started.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Util;
using Firebase.Messaging;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Droid.Services;
using TeleService.Shared.Notifications;

namespace SelmeVex.TeleService.RequesterClient.Droid.Notifications
{
    /// <summary>
    /// The service attribute plus the intent filter on the Firebase messaging event register this
    /// class so FCM delivers messages to it.
    /// </summary>
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FCMMessagingService : FirebaseMessagingService
    {
        public const string Tag = nameof(FCMMessagingService);

        private const string DataKey = "data";
        private const double IncomingCallMaxAgeInSeconds = 30d;

        public override void OnNewToken(string token)
        {
            // The cast yields null for any other registration type, and the token update is then
            // skipped.
            var registration = SimpleIoc.Default.GetInstance<IPushRegistration>() as PushRegistrationDroid;
            registration?.TokenRefreshed(token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            // If the key is absent, payload stays null and is still passed to the factory; a null
            // result is handled just below.
            message.Data.TryGetValue(DataKey, out var payload);
            var notification = RemoteNotification.Factory.FromJsonDataPayload(payload);
            if (notification == null)
            {
                Log.Error(Tag, $"Unable to parse notification from push payload: {payload}");
                return;
            }

            // Title and body from the FCM notification block replace whatever the data payload
            // supplied.
            var fcmNotification = message.GetNotification();
            if (fcmNotification != null)
            {
                notification.Message = fcmNotification.Body;
                notification.Title = fcmNotification.Title;
            }

            Log.Debug(Tag, $"Push Notification received! {notification}");
            HandleNotification(notification);
        }

        private async void HandleNotification(RemoteNotification notification)
        {
            ((AppSetup)AndroidSetup.Instance).EnsureInitialized();

            // Runs after EnsureInitialized so setup has happened before this method's container
            // lookups.
            var credentialsManager = SimpleIoc.Default.GetInstance<ICredentialsManager>();
            var credentials = credentialsManager.GetCredentials();

            // Without a stored user the notification is neither shown nor forwarded.
            if (credentials == null)
            {
                // No user available, inform the server that we don't wanna receive notifications anymore
                await SimpleIoc.Default.GetInstance<IPushRegistration>().Unregister();
                return;
            }

            // Checked before the foreground test, so a stale call starts no background service and
            // never reaches the notification manager.
            if (IsCallNotificationExpired(notification))
            {
                Log.Error(Tag, $"Discarding call notification as it is too old / was delivered too late...");
                return;
            }

            // In the foreground no service is started; only the notification manager below handles
            // it.
            if (!MainApplication.IsInForeground)
            {
                // When we're not in the foreground, we need to start a background service
                switch (notification.Type)
                {
                    case global::TeleService.Shared.Notifications.NotificationType.IncomingGroupCall:
                        var callManager = SimpleIoc.Default.GetInstance<Core.CallHandling.IGroupCallManager>();
                        // The action string tells BackgroundService what to do; types not listed
                        // here start no service.
                        StartBackgroundService(notification, "com.selmevex.remote.action.incomingcallbackground");
                        break;
                    case global::TeleService.Shared.Notifications.NotificationType.CallCanceled:
                    case global::TeleService.Shared.Notifications.NotificationType.CallClosed:
                    case global::TeleService.Shared.Notifications.NotificationType.ChatClosed:
                        var incomingCallManager = SimpleIoc.Default.GetInstance<Core.CallHandling.IGroupCallManager>();
                        StartBackgroundService(notification, "com.selmevex.remote.action.callcanceledbackground");
                        break;
                }
            }

            // Reached in both foreground and background, after any service start.
            var notificationManager = SimpleIoc.Default.GetInstance<Core.Notifications.INotificationManager>();
            await notificationManager.HandleNotification(notification);
        }

        private void StartBackgroundService(Core.Notifications.Notification notification, string action)
        {
            // Explicit intent aimed at BackgroundService with the given action and no data URI.
            var backgroundIntent = new Android.Content.Intent(action, null, this, typeof(BackgroundService));

            if (notification is RemoteNotification remoteNotification)
            {
                foreach (var kv in remoteNotification.Data)
                {
                    // Each payload key and value becomes a string extra, so the service receives
                    // the same data as the notification.
                    backgroundIntent.PutExtra(kv.Key, kv.Value);
                }
            }

            StartService(backgroundIntent);
        }

        private bool IsCallNotificationExpired(RemoteNotification notification)
        {
            if (notification.Type != global::TeleService.Shared.Notifications.NotificationType.IncomingGroupCall)
            {
                return false;
            }

            // A missing or unparseable timestamp counts as not expired, so the call is still
            // handled.
            if (!notification.Data.TryGetValue("utcTimestamp", out var timestampString)
                || !DateTime.TryParse(timestampString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timestamp))
            {
                return false;
            }

            // AssumeUniversal reads a timestamp without an offset as UTC but returns local time,
            // which ToUniversalTime converts back. For example, 45 elapsed seconds is expired
            // because 45 ≥ 30, while 29 seconds is kept.
            var elapsedSeconds = (DateTime.UtcNow - timestamp.ToUniversalTime()).TotalSeconds;
            return elapsedSeconds >= IncomingCallMaxAgeInSeconds;
        }
    }
}
