/*
 * Backs the safety instruction page: its only behaviour is a command that asks the navigation
 * service to go to the main page. All injected services are passed straight to the base view
 * model, and none are kept here.
 */
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using GalaSoft.MvvmLight.Messaging;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Login
{
    public class SafetyInstructionViewModel : BaseViewModel
    {
        public SafeCommandAsync AcceptCommand { get; }

        /// <summary>
        /// Tells the base view model which page this view model belongs to.
        /// </summary>
        protected override NavigationTarget NavigationTarget => NavigationTarget.SafetyInstructionPage;

        public SafetyInstructionViewModel(IDataManager manager, INavigationServiceAsync navigationService,
            ILogger logger, IDialogService dialogService, INotificationManager notificationManager,
            IConnectivity connectivity, IDeviceManager deviceManager, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            // The lambda returns the navigation task without awaiting it, so the command runs that
            // task directly.
            AcceptCommand = new SafeCommandAsync(() => navigationService.NavigateTo(NavigationTarget.MainPage));
        }
    }
}
