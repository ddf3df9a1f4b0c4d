using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using GalaSoft.MvvmLight.Messaging;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel
{
    /// <summary>
    /// Base class for the main app content for an authenticated user.
    /// </summary>
    public class AppViewModel : BaseViewModel
    {
        /// <inheritdoc />
        protected override NavigationTarget NavigationTarget => NavigationTarget.Undefined;

        /// <summary>
        /// Constructor.
        /// </summary>
        public AppViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager,
                messenger)
        {
        }
    }
}
