using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel
{
    /// <summary>
    /// Base list view model of the client app.
    /// Provides DoRefresh to refresh data and PullToRefreshCommand command that will perform asynchronous refresh operation.
    /// </summary>
    public abstract class BaseListViewModel : BaseNotificationViewModel
    {
        private bool isRefreshing;

        /// <summary>
        /// Gets whether the list is currently refreshing.
        /// </summary>
        public bool IsRefreshing
        {
            get => isRefreshing;
            protected set => Set(ref isRefreshing, value);
        }

        /// <summary>
        /// Gets the command to pull-to-refresh the list.
        /// </summary>
        public ICommand PullToRefreshCommand { get; }

        /// <summary>
        /// Gets the helper to execute tasks asynchronously.
        /// </summary>
        protected internal ITaskHelper TaskHelper { get; internal set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        protected BaseListViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity,
            IDeviceManager deviceManager, IMessenger messenger) :
            base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager,
                messenger)
        {
            // Refreshes go through this helper so that overlapping requests from pull-down, resume
            // and reconnect are queued or merged instead of running DoRefresh concurrently.
            TaskHelper = new TaskHelper(true);

            PullToRefreshCommand = new SafeCommandAsync(async () =>
            {
                Logger.Info("PullToRefreshIncidents requested ...");
                await Refresh();
            });

            // A reconnect triggers a refresh, but only while this screen is current; see
            // ConnectivityChanged.
            RegisterConnectivityEvent(ConnectivityChanged);
        }

        /// <summary>
        /// Execute data binding by calling Refresh().
        /// </summary>
        /// <param name="parameter">Additional parameter (empty in this case).</param>
        public override async Task Resume(object parameter = null)
        {
            await base.Resume(parameter);
            // Every resume reloads the list; when offline Refresh returns at once and the list
            // keeps its old items.
            await Refresh();
        }

        /// <summary>
        /// Refresh data if connectivity is given.
        /// InternalRefresh method will <code>DoRefresh</code> method. 
        /// </summary>
        public async Task Refresh()
        {
            // Offline refreshes are dropped rather than queued; the next reconnect event brings
            // the data up to date instead.
            if (!Connectivity.IsConnected)
            {
                Logger.Verbose("Offline - Not refreshing data");
                return;
            }

            await TaskHelper.EnqueueOrRunTask(InternalRefresh);
        }

        /// <summary>
        /// Refreshes data by calling abstract method <code>DoRefresh</code>.
        /// </summary>
        /// <returns>Has no return value.</returns>
        internal async Task InternalRefresh()
        {
            // IsRefreshing drives the pull-down spinner, so it is reset in finally even when
            // DoRefresh throws.
            IsRefreshing = true;
            try
            {
                await DoRefresh();
            }
            catch (Exception ex)
            {
                // Failures are handled here and not rethrown, so callers such as the async void
                // connectivity handler never see an exception.
                HandleApiException(ex, nameof(InternalRefresh));
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        internal abstract Task DoRefresh();

        /// <summary>
        /// Async void because it is an event handler; Refresh does not throw DoRefresh errors, so
        /// nothing escapes here.
        /// </summary>
        protected virtual async void ConnectivityChanged(object sender, ConnectivityChangedEventArgs connectivityChangedEventArgs)
        {
            if (!IsCurrent)
                return;

            // A null or disconnected event means there is nothing to reload.
            if (connectivityChangedEventArgs == null || !connectivityChangedEventArgs.IsConnected)
            {
                return;
            }

            Logger.Debug("Internet connected. Attempt to refresh list items...");
            await Refresh();
        }
    }
}
