/*
 * Keeps a view model's Notifications collection in step with the notification manager. The
 * constructor seeds the collection from the manager's displayed notifications and subscribes to
 * its received and dismissed events, and Cleanup unsubscribes. Event handlers and the protected
 * show and dismiss helpers change the collection only while holding a one-slot semaphore; each
 * waits at most one second and drops its change if the wait times out. Tapping runs the
 * notification's tap action and, for a positive incident id, opens the incident page and then
 * closes the notification.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel
{
    public abstract class BaseNotificationViewModel : BaseViewModel
    {
        /// <summary>
        /// One slot lets only one add or remove run at a time across the event handlers and
        /// helpers.
        /// </summary>
        private SemaphoreSlim SyncRoot { get; } = new SemaphoreSlim(1, 1);
        private const int SyncRootMillisecondsTimeout = 1000; //wait 1 second on an MVM Dispatcher thread (biggest waiting duration within a dispatcher task)

        public virtual ICommand CloseNotificationCommand { get; }
        public virtual SafeCommandAsync<Notification> ClickNotificationCommand { get; }
        public ObservableCollection<Notification> Notifications { get; }

        protected BaseNotificationViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger, IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity, IDeviceManager deviceManager, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            // The manager holds references to these handlers until Cleanup removes them, so
            // Cleanup must run for the view model to stop receiving events.
            NotificationManager.NotificationReceived += NotificationManagerOnRemoteNotification;
            NotificationManager.NotificationDismissed += NotificationManagerOnDismissNotification;
            CloseNotificationCommand = new SafeCommand<Notification>(OnCloseNotification);
            ClickNotificationCommand = new SafeCommandAsync<Notification>(OnClickNotification);

            // A null list from the manager yields an empty collection instead of a null-reference
            // failure.
            Notifications = new ObservableCollection<Notification>(NotificationManager.CurrentDisplayedNotifications ?? new Notification[0]);
        }

        public override void Cleanup()
        {
            base.Cleanup();

            NotificationManager.NotificationReceived -= NotificationManagerOnRemoteNotification;
            NotificationManager.NotificationDismissed -= NotificationManagerOnDismissNotification;
        }

        public async Task OnClickNotification(Notification notification)
        {
            if (notification == null)
            {
                return;
            }

            try
            {
                if (notification.TapAction != null)
                {
                    // The tap action is awaited before navigation, so its work finishes before the
                    // incident page opens.
                    await notification.TapAction();
                }

                // For an IncidentId of 0 the tap action still runs, but there is no navigation and
                // the notification stays in the list.
                if (notification.IncidentId <= 0)
                {
                    return;
                }

                await NavigationService.NavigateTo(NavigationTarget.IncidentPage, new IncidentPageParameter(notification.IncidentId));

                // Closing comes only after navigation succeeds; if NavigateTo throws, the catch
                // logs the error and the notification remains.
                OnCloseNotification(notification);
            }
            catch (Exception e)
            {
                Logger.Error("OnClickNotification exception.", e);
            }
        }

        internal virtual async Task OnNotificationReceived(Notification notification)
        {
            // A notification that needs no display is neither listed nor announced with an alert.
            if (!notification.NeedsDisplay)
            {
                return;
            }

            if (!await SyncRoot.WaitAsync(SyncRootMillisecondsTimeout))
            {
                //skip this notification: it will be displayed when this view model will be current again
                return;
            }

            // The Contains check keeps a notification that arrives twice from appearing twice.
            if (!Notifications.Contains(notification))
            {
                // Active-call local notifications go to the top; all others are appended in
                // arrival order.
                if (notification is LocalAppNotification localAppNotification && localAppNotification.Type == LocalAppNotificationType.ActiveCall)
                {
                    Notifications.Insert(0, notification); //add on first position
                }
                else
                {
                    Notifications.Add(notification); //add on last position
                }
            }

            // The lock is released before the alert, so playing the sound does not block other
            // changes.
            SyncRoot.Release();

            // A view model that is not current still lists the notification but plays no alert.
            if (IsCurrent)
            {
                NotificationManager.PlayNotificationAlert(notification);
            }
        }

        internal virtual async Task OnNotificationDismissed(Notification notification)
        {
            // If the lock cannot be taken in time, the notification stays in this list.
            if (!await SyncRoot.WaitAsync(SyncRootMillisecondsTimeout))
            {
                return;
            }

            Notifications.Remove(notification);

            SyncRoot.Release();
        }

        protected async void ShowViewNotification(Notification notification)
        {
            if (!await SyncRoot.WaitAsync(SyncRootMillisecondsTimeout))
            {
                return;
            }

            if (!Notifications.Contains(notification))
            {
                // The add is marshalled to the main thread, and the lock is held until it
                // completes so a concurrent dismiss waits for it.
                await DeviceManager.InvokeOnMainThreadAsync(() => { Notifications.Add(notification); }).ConfigureAwait(false);
            }

            SyncRoot.Release();
        }

        protected async void DismissViewNotification(Notification notification, bool tapped = false)
        {
            if (notification == null)
            {
                return;
            }

            // A notification that goes without being tapped takes its own file with it; a tapped
            // one leaves the file to its tap action.
            if (!tapped && notification is LocalAppNotification localNotification && localNotification.FilePathToDelete != null)
            {
                // Deletion happens before the lock is taken, so the file is removed even when a
                // timeout skips removal from the list.
                SimpleIoc.Default.GetInstance<IFileAccess>().DeleteFile(localNotification.FilePathToDelete);
            }

            if (!await SyncRoot.WaitAsync(SyncRootMillisecondsTimeout))
            {
                return;
            }

            await DeviceManager.InvokeOnMainThreadAsync(() => { Notifications.Remove(notification); }).ConfigureAwait(false);

            SyncRoot.Release();
        }

        protected virtual async void OnCloseNotification(Notification notification)
        {
            // A local notification that the manager does not currently display is removed here
            // directly; any other notification is dismissed through the manager.
            if (notification is LocalAppNotification localNotification && NotificationManager.CurrentDisplayedNotifications?.Contains(notification) != true)
            {
                // This call is not awaited, so the dismiss action starts without waiting for
                // removal; tapped is false, so any file to delete is deleted.
                DismissViewNotification(notification);

                try
                {
                    // A null DismissAction awaits a completed task; a failing action is logged and
                    // not rethrown.
                    await (localNotification.DismissAction?.Invoke() ?? Task.CompletedTask);
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to execute notification dismiss action.", e);
                }
            }
            else
            {
                NotificationManager.DismissNotification(notification, true);
            }
        }

        /// <summary>
        /// These async void handlers adapt the manager's events to the overridable Task-returning
        /// methods.
        /// </summary>
        private async void NotificationManagerOnDismissNotification(object sender, Notification notification)
        {
            await OnNotificationDismissed(notification);
        }

        private async void NotificationManagerOnRemoteNotification(object o, Notification notification)
        {
            await OnNotificationReceived(notification);
        }
    }
}
