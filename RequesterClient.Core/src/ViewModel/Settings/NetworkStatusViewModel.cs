/*
 * Builds two fixed groups of diagnostic items once, in the constructor, and gives each group its
 * own Refresh delegate that fills the items' subtitle, error flag and log. Refresh clears every
 * group's log and then awaits all the group delegates together, with IsLoading set for the whole
 * run. Sharing joins the text of the groups into one file in the temp folder and passes its path
 * to the file chooser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Network;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Settings
{
    /// <summary>
    /// Network status page: the device's internet connection, the reachability of the identity
    /// and business services and the signalling connection, each shown as a passed or failed
    /// check. The checks run on every visit and on refresh; the report can be shared as a text
    /// file.
    /// </summary>
    public class NetworkStatusViewModel : BaseNotificationViewModel
    {
        /// <summary>
        /// The name is fixed, and WriteAllText overwrites, so each share replaces the report file
        /// written by the previous one.
        /// </summary>
        private const string ReportFileName = "NetworkStatusReport.txt";

        private readonly INetworkManager networkManager;
        private readonly IFileAccess fileAccess;

        /// <summary>
        /// Built once; refreshing updates the items in place.
        /// </summary>
        public IReadOnlyList<DiagnosticItemGroup> DiagnosticItemGroups { get; }

        public SafeCommandAsync RefreshCommand { get; }

        public SafeCommandAsync ShareReportCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.NetworkStatusPage;

        public NetworkStatusViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity,
            IDeviceManager deviceManager, IMessenger messenger, INetworkManager networkManager, IFileAccess fileAccess)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.networkManager = networkManager;
            this.fileAccess = fileAccess;

            // This order is the order of the groups in the shared report.
            DiagnosticItemGroups = new[] { CreateConnectionGroup(), CreateServicesGroup() };

            RefreshCommand = new SafeCommandAsync(Refresh);
            ShareReportCommand = new SafeCommandAsync(ShareReport);
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            // Goes through the command rather than calling Refresh directly, so the first visit
            // runs the same way as a manual refresh.
            await RefreshCommand.ExecuteAsync();
        }

        private async Task Refresh()
        {
            try
            {
                IsLoading = true;

                // Every log is cleared before any group starts. A group that finishes early
                // therefore cannot lose its new lines to a clear made later in the same run.
                foreach (var group in DiagnosticItemGroups)
                {
                    group.ClearLog();
                }

                // The groups run concurrently, and WhenAll waits for the slowest one. If a
                // delegate throws, the exception surfaces here only after all the groups have
                // finished.
                await Task.WhenAll(DiagnosticItemGroups.Select(group => group.Refresh()));
            }
            finally
            {
                // In the finally block, so IsLoading is reset even when a group's Refresh throws.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Writes the checks with their logs to a temporary file and offers it to other apps.
        /// </summary>
        private async Task ShareReport()
        {
            // Each group's ToString supplies its text, and one platform newline separates the
            // groups.
            var report = string.Join(Environment.NewLine, DiagnosticItemGroups.Select(group => group.ToString()));
            var reportPath = Path.Combine(fileAccess.TempFolder, ReportFileName);
            // Written synchronously and finished before the chooser is opened on the same path.
            System.IO.File.WriteAllText(reportPath, report);
            await fileAccess.OpenFileWithChooser(reportPath, true);
        }

        private DiagnosticItemGroup CreateConnectionGroup()
        {
            var internetItem = new DiagnosticItem { Title = AppResources.NetworkStatusInternetItemTitle };

            var group = new DiagnosticItemGroup { Title = AppResources.NetworkStatusConnectionGroupTitle };
            group.Add(internetItem);
            // This check is synchronous. It reads the manager's current state and returns an
            // already completed task.
            group.Refresh = () =>
            {
                var isConnected = networkManager.IsConnected;
                var connectionType = networkManager.ConnectionType;
                internetItem.Log($"Connected: {isConnected}, connection type: {connectionType}");
                // The subtitle shows the connection type's name when connected and the
                // no-connection text otherwise. HasError is the inverse of the connected flag.
                internetItem.Subtitle = isConnected ? connectionType.ToString() : AppResources.NoInternetConnection;
                internetItem.HasError = !isConnected;
                return Task.CompletedTask;
            };

            return group;
        }

        private DiagnosticItemGroup CreateServicesGroup()
        {
            var identityItem = new DiagnosticItem { Title = AppResources.NetworkStatusIdentityApiItemTitle };
            var businessItem = new DiagnosticItem { Title = AppResources.NetworkStatusBusinessApiItemTitle };
            var signallingItem = new DiagnosticItem { Title = AppResources.NetworkStatusSignallingItemTitle };

            var group = new DiagnosticItemGroup { Title = AppResources.NetworkStatusServicesGroupTitle };
            group.Add(identityItem, businessItem, signallingItem);
            // Both reachability checks are started before the signalling state is read. The two
            // checks therefore run concurrently with each other while the synchronous signalling
            // check runs.
            group.Refresh = async () =>
            {
                // Each check logs its failures into its own item, so they end up in the report.
                var identityTask = CheckReachability(identityItem, ApiConfigurationManager.IdentityServiceUrl,
                    item => Connectivity.IsIdentityApiReachable(item));
                var businessTask = CheckReachability(businessItem, ApiConfigurationManager.BusinessServiceUrl,
                    item => Connectivity.IsBusinessApiReachable(item));

                // Signalling is read from the manager's current flag, not probed.
                var isSignallingConnected = networkManager.IsSignallingConnected;
                signallingItem.Log($"Signalling connected: {isSignallingConnected}");
                signallingItem.Subtitle = isSignallingConnected ? AppResources.NetworkStatusEverythingOK : AppResources.NoWebSyncConnection;
                signallingItem.HasError = !isSignallingConnected;

                // The group's task completes only when both reachability checks are done.
                await Task.WhenAll(identityTask, businessTask);
            };

            return group;
        }

        private static async Task CheckReachability(DiagnosticItem item, string url, Func<ILogger, Task<bool>> check)
        {
            // The subtitle is set before awaiting and keeps showing the URL afterwards. Only
            // HasError marks the outcome of the check.
            item.Subtitle = url;
            var isReachable = await check(item);
            // Logged after any lines the check itself wrote into the item.
            item.Log($"{url} reachable: {isReachable}");
            item.HasError = !isReachable;
        }
    }
}
