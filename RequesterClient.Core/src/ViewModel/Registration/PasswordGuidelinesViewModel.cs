/*
 * Backs the password guidelines page with a view model that adds no state or commands of its own:
 * it fixes its navigation target as undefined, always shows the back button, and hands its
 * services to the base class.
 */
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Registration
{
    public class PasswordGuidelinesViewModel : BaseViewModel
    {
        /// <summary>
        /// Undefined, unlike the other view models here, which each name their own page as target.
        /// </summary>
        protected override NavigationTarget NavigationTarget => NavigationTarget.Undefined;

        public override bool IsBackButtonVisible => true;

        public PasswordGuidelinesViewModel(IDataManager manager, INavigationServiceAsync navigationService,
            ILogger logger, IDialogService dialogService, IConnectivity connectivity,
            IDeviceManager deviceManager, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, null, connectivity, deviceManager, messenger)
        {
        }
    }
}
