/*
 * Builds and posts Android notifications for the requester app, and plays the ringtones and
 * vibrations that go with them. All public entry points, static or through the
 * ILocalNotificationHelper interface, build their notification through GetDefaultBuilder.
 * GetDefaultBuilder picks the tap target, icons, category and colour from the notification's
 * concrete type and its Type value, then loads a round user picture from the image disk cache.
 * Ringtones, the vibrator and a 30-second call timer are created lazily on first use and shared by
 * every instance. Once started, the timer ends call alerts and removes the background call
 * notification. On API 26 and later, SetupNotificationChannels must run before anything is posted,
 * because every builder names one of its two channel IDs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using FFImageLoading;
using NotificationAlertType = SelmeVex.TeleService.RequesterClient.Core.Notifications.NotificationAlertType;
using RemoteNotification = SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Droid.Services;
using Plugin.CurrentActivity;
using TeleService.Shared.Notifications;
using NotificationManager = Android.App.NotificationManager;

using Resource = SelmeVex.TeleService.RequesterClient.Droid.Resource;

namespace SelmeVex.TeleService.RequesterClient.Droid.Notifications
{
    public class LocalNotificationHelper : ILocalNotificationHelper
    {
        #region Properties and members

        private const string CallChannelId = "com.selmevex.remote.notification.call";
        private const string SystemChannelId = "com.selmevex.remote.notification.system";
        /// <summary>
        /// Lazy wrappers delay touching Application.Context and the system services until the first
        /// alert, and then reuse the same Vibrator and Ringtone objects.
        /// StopAllCallSoundsAndVibrations can therefore stop exactly the ringtone that
        /// PlaySoundAndVibrate started.
        /// </summary>
        private static readonly Lazy<Vibrator> VibrationManager = new Lazy<Vibrator>(() => Vibrator.FromContext(Application.Context));

        private static readonly Lazy<Ringtone> CallRingtone =
            new Lazy<Ringtone>(() => RingtoneManager.GetRingtone(Application.Context, RingtoneManager.GetDefaultUri(RingtoneType.Ringtone)));

        private static readonly Lazy<Ringtone> NotificationRingtone =
            new Lazy<Ringtone>(() => RingtoneManager.GetRingtone(Application.Context, RingtoneManager.GetDefaultUri(RingtoneType.Notification)));

        /// <summary>
        /// Call alerts run for at most 30 seconds. When the timer fires, it cancels the background
        /// incoming-call notification and calls StopAllCallSoundsAndVibrations, which also stops
        /// the timer. Each Start therefore yields one Elapsed on a thread-pool thread, unless the
        /// timer was stopped earlier.
        /// </summary>
        private static readonly Lazy<Timer> CallSoundAndVibrationTimer = new Lazy<Timer>(() =>
                                                                             {
                                                                                 var timer = new Timer(30000);
                                                                                 timer.Elapsed += (sender, args) =>
                                                                                 {
                                                                                     DismissNotification(
                                                                                         BackgroundNotificationRequestCodes.IncomingCallInBackground);
                                                                                     StopAllCallSoundsAndVibrations();
                                                                                 };
                                                                                 return timer;
                                                                             });


        /// <summary>
        /// Looked up again from the application context on every access rather than cached.
        /// </summary>
        private static NotificationManager NotificationManager
            => NotificationManager.FromContext(Application.Context);

        /// <summary>
        /// Badge count set by the caller and passed as the notification number by
        /// ShowAsLocalNotification.
        /// </summary>
        public int Badge { get; set; }

        #endregion

        #region Methods

        #region Public

        /// <summary>
        /// Registers the high-importance call channel and the default-importance system channel.
        /// Neither call passes isVibrating, so both channels are created with vibration disabled,
        /// and PlaySoundAndVibrate does the vibrating instead. Below API 26 the helper does
        /// nothing.
        /// </summary>
        public static void SetupNotificationChannels()
        {
            CreateAndRegisterNotificationChannel(
                CallChannelId,
                AppResources.CallNotificationChannelName,
                NotificationImportance.High,
                NotificationVisibility.Public);

            CreateAndRegisterNotificationChannel(
                SystemChannelId,
                AppResources.SystemNotificationChannelName,
                NotificationImportance.Default,
                NotificationVisibility.Public
            );
        }

        /// <summary>
        /// Async void, so the caller cannot await it. The notification is posted only after the
        /// user picture lookup in GetDefaultBuilder finishes. The id comes from
        /// GetIdForNotification, so a call invitation replaces the notice that uses id 1, while
        /// most other notices get a fresh random id and stack.
        /// </summary>
        public static async void ShowLocalNotification(Core.Notifications.Notification notification, int badgeNumber)
        {
            using var builder = (await GetDefaultBuilder(notification, SystemChannelId)).SetNumber(badgeNumber)
                              .SetBadgeIconType((int)BadgeIconType.Large);
            NotificationManager.Notify(GetIdForNotification(notification), builder.Build());
        }

        /// <summary>
        /// The two PendingIntents below both use request code 0 but target an activity and a
        /// service respectively, so they stay distinct. UpdateCurrent refreshes any earlier
        /// PendingIntent with the same target.
        /// </summary>
        public static async void ShowBackgroundCallNotification(string clientName)
        {
            var resultIntent = new Intent(Application.Context, typeof(MainActivity));
            resultIntent.AddFlags(ActivityFlags.SingleTop);
            var activityPendingIntent = PendingIntent.GetActivity(Application.Context, 0, resultIntent, PendingIntentFlags.UpdateCurrent);

            // Sent to BackgroundService when the user taps the end-call button; no extras are
            // attached.
            var intent = new Intent("com.selmevex.remote.action.endcall", null, Application.Context, typeof(BackgroundService));
            var endCallPendingIntent = PendingIntent.GetService(Application.Context, 0, intent, PendingIntentFlags.UpdateCurrent);

            var callNotification = new LocalAppNotification(
                LocalAppNotificationType.IncomingCallInBackground,
                AppResources.LocalNotificationCallText,
                clientName);

            // SetOngoing keeps the notice from being swiped away while the call runs. It is posted
            // under id 0 on the call channel.
            using var builder = (await GetDefaultBuilder(callNotification, CallChannelId))
                         .SetDefaults((int)NotificationDefaults.Lights)
                         .SetOngoing(true)
                         .AddAction(
                              new NotificationCompat.Action(0, AppResources.LocalNotificationEndCallButton, endCallPendingIntent)
                          )
                         .AddAction(
                              new NotificationCompat.Action(0, AppResources.LocalNotificationResumeCallButton, activityPendingIntent)
                          );

            NotificationManager.Notify(0, builder.Build());
        }

        /// <summary>
        /// Cancels the notification whose id equals the enum's integer value.
        /// </summary>
        public static void DismissNotification(BackgroundNotificationRequestCodes code)
        {
            // Cancel the notification.
            NotificationManager.Cancel((int)code);
        }

        /// <summary>
        /// Starts the ringtone for the alert type and, if asked, a vibration. Call alerts use the
        /// ringtone sound, start the 30-second auto-stop timer and vibrate in a repeating pattern.
        /// Any other type plays the notification sound once and vibrates once for 200 ms.
        /// </summary>
        public static void PlaySoundAndVibrate(NotificationAlertType alertType, bool vibrate)
        {
            try
            {
                Android.Util.Log.Debug("LocalNotificationHelper", $"Starting sound and vibration for. {alertType}");
                if (alertType == NotificationAlertType.Call)
                {
                    CallRingtone.Value.Play();
                    CallSoundAndVibrationTimer.Value.Start();
                }
                else
                {
                    NotificationRingtone.Value.Play();
                }

                // The sound keeps playing even when vibration is skipped, either by this flag or
                // for lack of a vibrator.
                if (!vibrate) return;

                var vibrator = VibrationManager.Value;
                if (!vibrator.HasVibrator)
                {
                    Android.Util.Log.Debug("LocalNotificationHelper", "Android device does not have vibrator.");
                    return;
                }

                // as the vibration effects are only available in API 26+
                // we have to use a different API to play the same pattern.
                if ((int)Build.VERSION.SdkInt < (int)BuildVersionCodes.O)
                {
                    if (alertType == NotificationAlertType.Call)
                    {
                        // 0 = start immediately
                        // 1500 ms vibration
                        // 1000 ms pause between vibrations
                        // 0 = repeat from index 0
                        vibrator.Vibrate(new long[] { 0, 1500, 1000 }, 0);
                    }
                    else
                    {
                        vibrator.Vibrate(200);
                    }
                }
                else
                {
                    // as of API level 26,
                    // We can take advantage of the new vibration effects supported on Android O
                    vibrator.Vibrate(
                        alertType == NotificationAlertType.Call
                        ? VibrationEffect.CreateWaveform(
                            new long[] { 0, 1500, 1000 },
                            0
                            // 0: repeat from index zero. this causes the phone to repeat the vibration
                        )
                        : VibrationEffect.CreateOneShot(
                            200,
                            VibrationEffect.DefaultAmplitude
                        )
                    );
                }
            }
            catch (Exception ex)
            {
                // Any failure here is only logged, including failures from ringtone playback, so a
                // caller never sees an exception.
                Android.Util.Log.Debug("LocalNotificationHelper", $"Unable to vibrate Android device, ensure VIBRATE permission is set. {ex}");
            }
        }

        /// <summary>
        /// Reading each Value creates the lazy object if it was never used, so calling this before
        /// any alert still works. It cancels vibration unconditionally, stops only the ringtones
        /// that are playing, and stops the timer so a later auto-stop does not fire.
        /// </summary>
        public static void StopAllCallSoundsAndVibrations()
        {
            Android.Util.Log.Debug("LocalNotificationHelper", "Stopping all sounds and vibration ...");

            VibrationManager.Value.Cancel();

            if (CallRingtone.Value.IsPlaying)
            {
                CallRingtone.Value.Stop();
            }

            if (NotificationRingtone.Value.IsPlaying)
            {
                NotificationRingtone.Value.Stop();
            }

            CallSoundAndVibrationTimer.Value.Stop();
        }

        void ILocalNotificationHelper.PlayNotificationAlert(NotificationAlertType alertType, bool vibrate)
        {
            PlaySoundAndVibrate(alertType, vibrate);
        }

        void ILocalNotificationHelper.StopNotificationAlert()
        {
            StopAllCallSoundsAndVibrations();
        }

        /// <summary>
        /// Posts the answer/decline notice for an incoming call invitation and ignores every other
        /// notification type.
        /// </summary>
        async void ILocalNotificationHelper.ShowLocalInviteToCallNotification(RemoteNotification callNotification)
        {
            if (callNotification.Type != NotificationType.CallInvitation)
            {
                return;
            }

            // The same user name and incident id go to both actions, so BackgroundService can tell
            // which incident is being answered or declined.
            var extras = new Bundle();
            extras.PutString("user", callNotification.UserName);
            extras.PutLong("incidentId", callNotification.IncidentId);

            // AnswerCall
            var intentAnswer = new Intent(
                "com.selmevex.remote.action.answercallbackground",
                null,
                Application.Context,
                typeof(BackgroundService)
            );

            intentAnswer.PutExtras(extras);

            // DeclineCall
            var intentDecline = new Intent(
                "com.selmevex.remote.action.declinecallbackground",
                null,
                Application.Context,
                typeof(BackgroundService)
            );

            intentDecline.PutExtras(extras);

            // Both PendingIntents use request code 0, but their intent actions differ, so Android
            // keeps them as separate PendingIntents. UpdateCurrent replaces the extras of an
            // earlier invitation with this incident's.
            var answerCallPendingIntent = PendingIntent.GetService(Application.Context, 0, intentAnswer, PendingIntentFlags.UpdateCurrent);
            var declineCallPendingIntent = PendingIntent.GetService(Application.Context, 0, intentDecline, PendingIntentFlags.UpdateCurrent);

            var answerCallAction = new NotificationCompat.Action(
                Resource.Drawable.callAnswer,
                AppResources.AnswerCall,
                answerCallPendingIntent
            );

            var declineCallAction = new NotificationCompat.Action(
                Resource.Drawable.callDenyWhite,
                AppResources.DenyCall,
                declineCallPendingIntent
            );

            // Title and Message are changed on the passed object before GetDefaultBuilder runs,
            // because the builder reads them from there. Callers holding this notification will
            // see the new text.
            callNotification.Title = callNotification.UserName;
            callNotification.Message = AppResources.CallHandlingIsCalling;

            // The incident id is passed so the tap intent gets a per-incident request code.
            // SetContentIntent(null) then removes that tap target, so the notice is handled only
            // through its two buttons. The decline action is added before the answer action, so it
            // appears first.
            using var builder = (await GetDefaultBuilder(callNotification, CallChannelId, callNotification.IncidentId))
                         .SetOngoing(true)
                         .SetContentIntent(null)
                         .SetDefaults((int)NotificationDefaults.All)
                         .AddAction(declineCallAction)
                         .AddAction(answerCallAction);

            // Id 1 matches what GetIdForNotification returns for CallInvitation, so a later
            // ShowLocalNotification for the same invitation replaces this notice instead of adding
            // a second one.
            NotificationManager.Notify(1, builder.Build());
        }

        public void DismissLocalCallNotification()
        {
            DismissNotification(BackgroundNotificationRequestCodes.IncomingCallInBackground);
        }

        void ILocalNotificationHelper.ShowAsLocalNotification(Core.Notifications.Notification notification)
        {
            ShowLocalNotification(notification, Badge);
        }

        #endregion

        #region Private

        /// <summary>
        /// Builds the common part of every notification here; callers add actions, flags and the
        /// number, then pick the notification id. The incidentId argument takes priority over the
        /// notification's own IncidentId. Values of zero or less mean no incident, which leaves
        /// request code 0 and no extra.
        /// </summary>
        private static async Task<NotificationCompat.Builder> GetDefaultBuilder(
            Core.Notifications.Notification notification,
            string channelId,
            long incidentId = 0
            )
        {
            // Tapping opens MainActivity while an activity is current, and SplashScreen when no
            // activity is current.
            Intent resultIntent = new Intent(
                Application.Context,
                Plugin.CurrentActivity.CrossCurrentActivity.Current?.Activity == null ? typeof(SplashScreen) : typeof(MainActivity)
            );
            var notificationId = 0;
            if (incidentId > 0)
            {
                resultIntent.PutExtra("incidentId", incidentId);
                // The request code follows the incident, so for example incident 42 gets request
                // code 42 and its own PendingIntent. Without this, UpdateCurrent would overwrite
                // the incidentId extra of every other notice's tap intent. Ids above int.MaxValue
                // wrap when cast.
                notificationId = (int)incidentId;
            }
            else if (notification is RemoteNotification remoteNotification && remoteNotification.IncidentId > 0)
            {
                resultIntent.PutExtra("incidentId", remoteNotification.IncidentId);
                notificationId = (int)remoteNotification.IncidentId;
            }

            resultIntent.AddFlags(ActivityFlags.SingleTop);
            var activityPendingIntent = PendingIntent.GetActivity(Application.Context, notificationId, resultIntent, PendingIntentFlags.UpdateCurrent);

            var builder = new NotificationCompat.Builder(Application.Context, channelId)
                         .SetSmallIcon(GetSmallIconResourceForNotificationType(notification))
                         .SetContentTitle(notification.Title)
                         .SetContentText(notification.Message)
                         .SetAutoCancel(true) // Removes notification from notifications pane on tap
                         .SetCategory(GetCategoryForNotificationType(notification))
                         .SetContentIntent(activityPendingIntent)
                         .SetColor(ContextCompat.GetColor(Application.Context, Resource.Color.colorPrimary))
                          .SetPriority((int)NotificationPriority.Max)
                          .SetDefaults((int)NotificationDefaults.Vibrate);

            // A cached user picture wins over the type icon. If both are null, no large icon is
            // set.
            var userIcon = await GetUserIcon(notification) ?? GetNotificationTypeIcon(notification);

            if (userIcon != null)
            {
                builder.SetLargeIcon(userIcon);
            }

            return builder;
        }

        /// <summary>
        /// Resource id 0 from the lookup means there is no type icon, so null is returned.
        /// </summary>
        private static Bitmap GetNotificationTypeIcon(Core.Notifications.Notification notification)
        {
            var largeIconResource = GetLargeIconResourceForNotificationType(notification);
            return largeIconResource > 0
                       ? BitmapFactory.DecodeResource(Android.App.Application.Context.Resources, largeIconResource)
                       : null;
        }

        /// <summary>
        /// Uses only images already stored in FFImageLoading's disk cache. The key is the MD5 of
        /// the icon path, and nothing is downloaded. A missing entry or any exception returns null,
        /// so GetDefaultBuilder falls back to the type icon. The placeholder path is skipped so the
        /// generic placeholder is never shown as a user picture.
        /// </summary>
        private static async Task<Bitmap> GetUserIcon(Core.Notifications.Notification notification)
        {
            if (notification?.IconPath == null || notification.IconPath == ImageResources.ProfilePageUserImagePlaceholder)
            {
                return null;
            }

            try
            {
                var key = ImageService.Instance.Config.MD5Helper.MD5(notification.IconPath);

                var path = await ImageService.Instance.Config.DiskCache.GetFilePathAsync(key);

                if (path == null)
                {
                    return null;
                }

                using var img = BitmapFactory.DecodeFile(path);
                // The output has the source's size, so the circle is inscribed in that rectangle;
                // a non-square image gives an ellipse.
                var output = Bitmap.CreateBitmap(img.Width, img.Height, Bitmap.Config.Argb8888);
                using var canvas = new Canvas(output);

                // actually draws the image as our circular profile picture
                using var paint = new Paint { Color = Color.Red };
                var rect = new Rect(0, 0, img.Width, img.Height);
                var rectF = new RectF(rect);
                paint.AntiAlias = true;
                // The canvas is cleared to transparent and the oval is drawn. SrcIn then keeps the
                // image's pixels only where the oval was painted, so the paint colour itself does
                // not show in the result.
                canvas.DrawARGB(0, 0, 0, 0);
                canvas.DrawOval(rectF, paint);
                paint.SetXfermode(new PorterDuffXfermode(PorterDuff.Mode.SrcIn));
                canvas.DrawBitmap(img, rect, rect, paint);

                // The decoded source is no longer needed once it has been drawn into output.
                img.Recycle();

                return output;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps remote and local notification types to a large drawable. Unlisted types, and any
        /// other Notification subclass, return 0. IncidentUpdated and IncidentReopened share one
        /// picture. All three listed local types use the call picture.
        /// </summary>
        private static int GetLargeIconResourceForNotificationType(Core.Notifications.Notification notification)
        {
            int returnVal = 0;

            if (notification is RemoteNotification remoteNotification)
            {
                switch (remoteNotification.Type)
                {
                    case NotificationType.CallInvitation:
                        returnVal = Resource.Drawable.notification_call;
                        break;

                    case NotificationType.MissedCallInvitations:
                        returnVal = Resource.Drawable.notification_missed_call;
                        break;

                    case NotificationType.ChatMessage:
                        returnVal = Resource.Drawable.notification_message;
                        break;

                    case NotificationType.ChatFileMessage:
                        returnVal = Resource.Drawable.notification_file_message;
                        break;

                    case NotificationType.IncidentCreated:
                        returnVal = Resource.Drawable.notification_incident_created;
                        break;

                    case NotificationType.IncidentUpdated:
                    case NotificationType.IncidentReopened:
                        returnVal = Resource.Drawable.notification_incident_updated;
                        break;

                    case NotificationType.IncidentClosed:
                        returnVal = Resource.Drawable.notification_incident_closed;
                        break;
                }
            }
            else
            {
                if (notification is LocalAppNotification localNotification)
                {
                    switch (localNotification.Type)
                    {
                        case LocalAppNotificationType.RejectIncident:
                        case LocalAppNotificationType.JoinedConferenceInBackground:
                        case LocalAppNotificationType.IncomingCallInBackground:
                            returnVal = Resource.Drawable.notification_call;
                            break;
                    }
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Call invitations and missed calls use the answer-call drawable; everything else uses the
        /// app icon.
        /// </summary>
        private static int GetSmallIconResourceForNotificationType(Core.Notifications.Notification notification)
        {
            int returnVal = Resource.Drawable.icon_android;

            if (notification is RemoteNotification remoteNote)
            {
                switch (remoteNote.Type)
                {
                    case NotificationType.CallInvitation:
                    case NotificationType.MissedCallInvitations:
                        returnVal = Resource.Drawable.callAnswer;
                        break;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Defaults to the event category. Call-related remote and local types map to the call
        /// category, and chat and chat-file messages map to the message category.
        /// </summary>
        private static string GetCategoryForNotificationType(Core.Notifications.Notification notification)
        {
            string returnVal = NotificationCompat.CategoryEvent;

            if (notification is RemoteNotification remoteNote)
            {
                switch (remoteNote.Type)
                {
                    case NotificationType.CallInvitation:
                    case NotificationType.MissedCallInvitations:
                        returnVal = NotificationCompat.CategoryCall;
                        break;

                    case NotificationType.ChatMessage:
                    case NotificationType.ChatFileMessage:
                        returnVal = NotificationCompat.CategoryMessage;
                        break;
                }
            }
            else if (notification is LocalAppNotification localNote)
            {
                switch (localNote.Type)
                {
                    case LocalAppNotificationType.IncomingCallInBackground:
                    case LocalAppNotificationType.JoinedConferenceInBackground:
                        returnVal = NotificationCompat.CategoryCall;
                        break;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Call invitations always get id 1, shared with ShowLocalInviteToCallNotification. A
        /// missed call with an incident gets a stable id from the incident, so repeats for the same
        /// incident replace each other; for example, IncidentId 42 hashes to 42. All other notices
        /// get a random id, so each one stays as its own entry.
        /// </summary>
        private static int GetIdForNotification(Core.Notifications.Notification notification)
        {
            if (notification is RemoteNotification remoteNote)
            {
                if (remoteNote.Type == NotificationType.CallInvitation)
                {
                    return 1;
                }
                else if (remoteNote.Type == NotificationType.MissedCallInvitations && remoteNote.IncidentId > 0)
                {
                    return remoteNote.IncidentId.GetHashCode();
                }
            }

            return Guid.NewGuid().GetHashCode();
        }

        /// <summary>
        /// Returns the created channel, or null below API 26, where channels do not exist and the
        /// caller needs no channel object.
        /// </summary>
        private static NotificationChannel CreateAndRegisterNotificationChannel(
            string id,
            string name,
            NotificationImportance importance = NotificationImportance.Default,
            NotificationVisibility visibility = NotificationVisibility.Public,
            bool isVibrating = false
        )
        {
            if ((int)Build.VERSION.SdkInt < (int)BuildVersionCodes.O)
            {
                return null;
            }

            // https://developer.android.com/training/notify-user/channels#CreateChannel
            var channel = new NotificationChannel(id, name, importance)
            {
                LockscreenVisibility = visibility
            };
            channel.EnableVibration(isVibrating);

            NotificationManager.CreateNotificationChannel(channel);
            return channel;
        }

        #endregion

        #endregion
    }
}
