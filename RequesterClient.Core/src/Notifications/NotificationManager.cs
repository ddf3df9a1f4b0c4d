/*
 * Takes in notifications, either parsed from a signalling JSON payload or passed in directly, and
 * decides which ones to keep. A queued check drops any remote notification whose Id was already
 * handled or that came from this app, and any notification that is already on screen. Kept remote
 * notifications may get a profile thumbnail as their icon, and a device-level local notification
 * is shown when the app is in the background. Notifications that need display go into a concurrent
 * dictionary whose values are auto-dismiss timers; the others are only raised as events.
 * DismissNotification removes an entry, disposes its timer, raises NotificationDismissed and can
 * run the notification's dismiss action.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Repository;

namespace SelmeVex.TeleService.RequesterClient.Core.Notifications
{
    public class NotificationManager : INotificationManager
    {
        private const string Tag = "NotificationManager";

        private readonly IDeviceManager deviceManager;
        private readonly ILocalNotificationHelper localNotificationHelper;
        private readonly ILogger logger;
        private readonly TaskQueue taskQueue;

        /// <summary>
        /// Maps each displayed notification to the token source that will dismiss it automatically.
        /// The value stays null when Duration is zero or less, and such a notification stays listed
        /// until DismissNotification is called.
        /// </summary>
        private readonly ConcurrentDictionary<Notification, System.Threading.CancellationTokenSource> currentDisplayedNotifications;

        public IEnumerable<Notification> CurrentDisplayedNotifications
        {
            // Sorted highest first by the subclasses' CompareTo, taken from a snapshot of the keys
            // at the time of access.
            get { return this.currentDisplayedNotifications.Keys.OrderByDescending(n => n); }
        }

        /// <summary>
        /// Event which is raised when a new notification is received, but only if it should not be shown as a .ToastNotification.
        /// Those notifications are handled by their respective handlers.
        /// </summary>
        public event EventHandler<Notification> NotificationReceived;

        /// <summary>
        /// Occurs when a call notification is receveived. Can be used to update state when a call is coming in.
        /// </summary>
        public event EventHandler<RemoteNotification> CallNotificationReceived;

        public event EventHandler<Notification> NotificationDismissed;

        /// <summary>
        /// Ids of remote notifications that passed the queued checks. It is read and written only
        /// inside the delegate given to the task queue.
        /// </summary>
        private readonly HashSet<string> alreadyHandledNotificationIds = new HashSet<string>();

        public NotificationManager(IDeviceManager deviceManager, ILogger logger, ILocalNotificationHelper localNotificationHelper)
        {
            this.currentDisplayedNotifications = new ConcurrentDictionary<Notification, System.Threading.CancellationTokenSource>();
            this.deviceManager = deviceManager;
            this.logger = logger.Tag(Tag);
            this.localNotificationHelper = localNotificationHelper;
            this.taskQueue = new TaskQueue(null, true);
        }

        /// <summary>
        /// Payloads that fail to parse are only logged. Parsed ones are tagged with the
        /// "signalling" source channel and then run through the same path as any other
        /// notification.
        /// </summary>
        public async void ProcessSignallingNotification(string notificationData)
        {
            var notification = RemoteNotification.Factory.FromJsonDataPayload(notificationData);
            if (notification != null)
            {
                notification.SourceChannel = "signalling";
                await this.HandleNotification(notification);
            }
            else
            {
                this.logger.Debug("Unable to parse Notification from signalling payload: " + notificationData);
            }
        }

        /// <summary>
        /// Handles a notification by scheduling its display and, if necessary, scheduling its automated removal.
        /// </summary>
        /// <param name="notification">Notification.</param>
        public async Task HandleNotification(Notification notification)
        {
            // Carries the verdict of the queued delegate out to the code after the await, since
            // the delegate itself can only return a task.
            var cancel = false;
            await this.taskQueue.Enqueue(
                cancellationToken =>
                {
                    // The checks run in order: Id already seen, sent by this app, already
                    // displayed. An Id is recorded only after all three pass, so a notification
                    // rejected as self-originated does not have its Id stored.
                    if (notification is RemoteNotification rn)
                    {
                        if (rn.Id != null && this.alreadyHandledNotificationIds.Contains(rn.Id))
                        {
                            this.logger.Debug($"Not handling notification because it was already previously handled during this session {rn}");
                            cancel = true;
                            return Task.FromResult(0);
                        }

                        if (rn.OriginatesFromThisApp)
                        {
                            this.logger.Debug($"Not handling notification because it originates from this device {rn}");
                            cancel = true;
                            return Task.FromResult(0);
                        }
                    }

                    // A notification equal to one already on screen is ignored, and the timer of
                    // the displayed one is not touched.
                    if (this.currentDisplayedNotifications.ContainsKey(notification))
                    {
                        this.logger.Debug($"Not handling notification because it was already previously handled {notification}");
                        cancel = true;
                        return Task.FromResult(0);
                    }

                    if (notification is RemoteNotification n && n.Id != null)
                    {
                        this.alreadyHandledNotificationIds.Add(n.Id);
                    }

                    return Task.CompletedTask;
                },
                timeout: 30000);

            if (cancel)
            {
                return;
            }

            // Runs before the device notification is shown, so the local notification already
            // carries the profile thumbnail when one is found.
            if (notification is RemoteNotification remoteNotification)
            {
                await this.UpdateNotificationIcon(remoteNotification);
            }

            if (this.ShouldShowAsDeviceNotification(notification))
            {
                this.localNotificationHelper.ShowAsLocalNotification(notification);
            }

            this.logger.Debug($"Raising notification {notification}. Notification count = {this.currentDisplayedNotifications.Keys.Count}");

            // Unity plugin notifications should not be added to the list of shown notifications, but raised via event for further processing in the view model
            if (!notification.NeedsDisplay)
            {
                // The notification is never added to the dictionary, so it gets no timer and a
                // later DismissNotification call for it returns early.
                this.RaiseNotificationReceivedEvents(notification);
                return;
            }

            // TryAdd fails if an equal notification was added after the queued check ran. In that
            // case no timer is set and no event is raised. The timer is scheduled before the event
            // so that handlers see it in place.
            if (this.currentDisplayedNotifications.TryAdd(notification, null))
            {
                this.ScheduleCancellationFor(notification);
                this.RaiseNotificationReceivedEvents(notification);
            }
        }

        /// <summary>
        /// Plays a notification sound if required
        /// </summary>
        /// <param name="notification">Notification.</param>
        public void PlayNotificationAlert(Notification notification)
        {
            // only play a notification if we are in the foreground. Otherwise the user sees a push notification & hears the sound there
            if (this.deviceManager.IsInForeground && notification is LocalAppNotification localNotification)
            {
                // System-type local notifications never play a sound. Every other local type plays
                // the Push alert, and only while the app is in the foreground.
                if (localNotification.Type != LocalAppNotificationType.System)
                {
                    this.localNotificationHelper.PlayNotificationAlert(NotificationAlertType.Push, true);
                }
            }
        }

        /// <summary>
        /// Manually dismisses the given notification.
        /// </summary>
        /// <param name="notification"></param>
        /// <param name="shouldInvokeDissmissAction">If set to <c>true</c>, the existing dismiss action is executed. Set to false if the notification is dismissed due to user interaction.</param>
        public async void DismissNotification(Notification notification, bool shouldInvokeDissmissAction = true)
        {
            if (notification == null)
            {
                return;
            }

            System.Threading.CancellationTokenSource cancellationTokenSource;
            // Removing the entry first means each display is dismissed at most once. Whichever of
            // the timer callback or a manual call removes it first goes on, and any later call
            // returns here.
            if (!this.currentDisplayedNotifications.TryRemove(notification, out cancellationTokenSource))
            {
                return;
            }

            cancellationTokenSource?.Dispose();

            // Listeners are told before the dismiss action runs, and they are told even when the
            // action is skipped or fails.
            this.NotificationDismissed?.Invoke(this, notification);

            // Only LocalAppNotification carries a DismissAction. Its exceptions are logged and not
            // rethrown, because callers of this async void method cannot await it.
            if (shouldInvokeDissmissAction && notification is LocalAppNotification localNotification && localNotification.DismissAction != null)
            {
                try
                {
                    await localNotification.DismissAction();
                }
                catch (Exception ex)
                {
                    this.logger.Error($"Failed to execute dismiss action for notification {localNotification}.", ex);
                }
            }
        }

        private void RaiseNotificationReceivedEvents(Notification notification)
        {
            // Call notifications raise only CallNotificationReceived and never
            // NotificationReceived.
            if (notification is RemoteNotification remoteNotification && remoteNotification.IsCallNotification)
            {
                this.CallNotificationReceived?.Invoke(this, remoteNotification);
                return;
            }

            this.NotificationReceived?.Invoke(this, notification);
        }

        /// <summary>
        /// On the path from HandleNotification, the entry was just added with a null value, so the
        /// cancel branch below finds nothing to cancel.
        /// </summary>
        private void ScheduleCancellationFor(Notification notification)
        {
            // if there is no time to show the notification, return quickly
            if (notification.Duration <= 0)
            {
                return;
            }

            // possibly the dismiss animation has removed the notification meanwhile or whatever else
            if (!this.currentDisplayedNotifications.ContainsKey(notification))
            {
                return;
            }

            // if there was a scheduled removal already, cancel it!
            var existingCancellationTokenSource = this.currentDisplayedNotifications[notification];
            if (existingCancellationTokenSource != null && !existingCancellationTokenSource.IsCancellationRequested)
            {
                existingCancellationTokenSource.Cancel();
            }

            // The callback calls DismissNotification with its default of true, so a timed expiry
            // also runs the dismiss action. For example, with a Duration of 3000 the notification
            // is dismissed about 3 s after it is added.
            var tokenSource = new System.Threading.CancellationTokenSource();
            tokenSource.Token.Register(() =>
            {
                this.DismissNotification(notification);
            });

            tokenSource.CancelAfter(notification.Duration);
            // The source is stored so that DismissNotification can dispose it when the entry is
            // removed.
            this.currentDisplayedNotifications[notification] = tokenSource;
        }

        private async Task UpdateNotificationIcon(RemoteNotification notification)
        {
            // A positive IncidentId and a non-empty UserId are both required. A notification still
            // holding the default IncidentId of -1 skips the lookup and keeps its icon.
            if (notification == null || notification.IncidentId <= 0 || notification.UserId == Guid.Empty)
            {
                return;
            }

            try
            {
                // The repository is resolved from the container at call time. Any failure is
                // logged and the notification goes on with its current IconPath.
                var profile = await SimpleIoc.Default.GetInstance<IRepository>().GetDataAsync<ProfileModel, Guid>(notification.UserId);
                if (profile != null)
                {
                    notification.IconPath = profile.ProfileImageThumbnailUrl;
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed to update notification icon", ex);
            }
        }

        private bool ShouldShowAsDeviceNotification(Notification notification)
        {
            var shouldBeShowedDueToAppPresence = !this.deviceManager.IsInForeground;

            // Both conditions must hold. The app is in the background, and the notification needs
            // display and is not a local System, ActiveCall or ReadOnlyIncident notification. A
            // remote notification with NeedsDisplay set qualifies.
            var shouldBeShownDueToContent = notification.NeedsDisplay
                && (!(notification is LocalAppNotification localNotification)
                    || (localNotification.Type != LocalAppNotificationType.System
                        && localNotification.Type != LocalAppNotificationType.ActiveCall
                        && localNotification.Type != LocalAppNotificationType.ReadOnlyIncident));

            return shouldBeShowedDueToAppPresence && shouldBeShownDueToContent;
        }
    }
}
