/*
 * Keeps two system warning notifications, one for no internet and one for no signalling
 * connection, in step with the current connection state. Connectivity changes, connection type
 * changes, signalling connection changes and the app returning to the foreground all lead to
 * RefreshNetworkNotifications, which shows at most one of the two warnings, or dismisses both when
 * fully connected or logged out. Tapping a warning opens the network status page and dismisses it.
 * The internet warning is then checked again after a delay, while the signalling warning tries to
 * reconnect and is checked again only if that attempt throws.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public class NetworkManager : INetworkManager
    {
        private const string Tag = nameof(NetworkManager);
        /// <summary>
        /// Seconds to wait after a tapped no-internet warning before checking state again. It is
        /// static, so a change applies to every instance.
        /// </summary>
        internal static int DismissNotificationSeconds { get; set; } = 10;

        private readonly ISignalling signalManager;
        private readonly IStatusManager statusManager;
        private readonly INavigationServiceAsync navigationService;
        private readonly ILogger logger;
        private readonly IConnectivity connectivity;
        private readonly INotificationManager notificationManager;
        private readonly Notification noInternetNotification;
        private readonly Notification noSignallingNotification;

        public bool IsConnected => connectivity.IsConnected;
        public bool IsSignallingConnected => signalManager.IsConnected;
        /// <summary>
        /// Takes the first type the connectivity plugin lists, or the enum default when the list is
        /// empty.
        /// </summary>
        public Plugin.Connectivity.Abstractions.ConnectionType ConnectionType => connectivity.ConnectionTypes.FirstOrDefault();

        public NetworkManager(IConnectivity connectivity, ISignalling signalManager, INotificationManager notificationManager, IStatusManager statusManager, ILogger logger, INavigationServiceAsync navigationService)
        {

            this.notificationManager = notificationManager;
            this.statusManager = statusManager;
            this.navigationService = navigationService;
            this.signalManager = signalManager;
            this.logger = logger.Tag(Tag);
            this.connectivity = connectivity;
            this.signalManager.ConnectionChanged += SignalManagerConnectionChanged;
            this.connectivity.ConnectivityChanged += ConnectivityChanged;
            this.connectivity.ConnectivityTypeChanged += ConnectivityTypeChanged;

            // The lambda can refer to noInternetNotification because it runs only on a tap, after
            // the field has been assigned.
            noInternetNotification = new LocalAppNotification(LocalAppNotificationType.System, "", AppResources.NoInternetConnection, async () =>
            {
                await this.navigationService.NavigateTo(NavigationTarget.NetworkStatusPage);
                this.notificationManager.DismissNotification(noInternetNotification);
                // If the device is still offline after the wait (10 seconds by default), the
                // refresh shows the warning again, so a tap only hides it for that long.
                await Task.Delay(TimeSpan.FromSeconds(DismissNotificationSeconds));
                await RefreshNetworkNotifications();
            }, imageResource: ImageResources.IconWarningWhite);

            noSignallingNotification = new LocalAppNotification(LocalAppNotificationType.System, "", AppResources.NoWebSyncConnection, async () =>
            {
                try
                {
                    await this.navigationService.NavigateTo(NavigationTarget.NetworkStatusPage);
                    this.notificationManager.DismissNotification(noSignallingNotification);
                    // If Connect succeeds, nothing is refreshed here, and the warning stays
                    // dismissed until a later event or foreground message triggers a refresh.
                    await this.signalManager.Connect();
                }
                catch (Exception ce)
                {
                    this.logger.Error("Failed to reconnect to signalling", ce);
                    // Checking again after a failed reconnect brings the signalling warning back
                    // while the connection is still down.
                    await RefreshNetworkNotifications();
                }
            }, imageResource: ImageResources.IconWarningWhite);

            // Returning to the foreground checks the warnings again against the current connection
            // state.
            Messenger.Default.Register<AppDidEnterForegroundMessage>(this, async (message) =>
           {
               await RefreshNetworkNotifications();
           });
        }


        /// <summary>
        /// Checks run in priority order. With no warnings wanted, both are dismissed. If the
        /// internet is down, only the internet warning shows. If only signalling is down, only the
        /// signalling warning shows. For example, a logged-in user who is online but has no
        /// signalling connection sees the internet warning dismissed and the signalling warning
        /// shown.
        /// </summary>
        public async Task RefreshNetworkNotifications()
        {
            try
            {
                logger.Debug($"HandleNoInternetNotifications: IsConnected:{IsConnected}, IsSignallingConnected:{IsSignallingConnected}");
                // Because && binds tighter than ||, this reads as "logged out, logging out, or
                // both connections up".
                if (statusManager.LoginState == LoginState.LoggedOut || statusManager.LoginState == LoginState.LoggingOut || IsConnected && IsSignallingConnected)
                {
                    notificationManager.DismissNotification(noSignallingNotification);
                    notificationManager.DismissNotification(noInternetNotification);
                    return;
                }
                // A missing internet connection wins, and the signalling warning is dismissed so
                // that only one warning shows at a time.
                if (!IsConnected)
                {
                    notificationManager.DismissNotification(noSignallingNotification);
                    await notificationManager.HandleNotification(noInternetNotification);
                    return;
                }
                if (!IsSignallingConnected)
                {
                    notificationManager.DismissNotification(noInternetNotification);
                    await notificationManager.HandleNotification(noSignallingNotification);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed, so the async void handlers below never
                // receive an exception from here.
                logger.Error("Failed to refresh network status", ex);
            }
        }


        /// <summary>
        /// The three handlers are async void. They are safe to await this call because
        /// RefreshNetworkNotifications catches its own exceptions.
        /// </summary>
        private async void SignalManagerConnectionChanged(object sender, SelmeVex.TeleService.RequesterClient.Core.CallHandling.ConnectionState e)
        {
            await RefreshNetworkNotifications();
        }
        private async void ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            await RefreshNetworkNotifications();
        }
        private async void ConnectivityTypeChanged(object sender, ConnectivityTypeChangedEventArgs e)
        {
            await RefreshNetworkNotifications();
        }
    }
}
