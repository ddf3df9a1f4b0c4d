/*
 * Backs the outgoing call screen: it keeps the OutgoingCallLiveParameter passed at navigation for
 * the page to bind to and offers a command that cancels the outgoing call through the group call
 * manager.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.CallHandling
{
    public class OutgoingCallViewModel : BaseViewModel
    {
        private readonly IGroupCallManager callManager;

        public OutgoingCallLiveParameter LiveParameter { get; private set; }

        public OutgoingCallViewModel(IDataManager manager, INavigationServiceAsync navigationService, IGroupCallManager callManager,
            ILogger logger, IDialogService dialogService, INotificationManager notificationManager,
            IConnectivity connectivity, IDeviceManager deviceManager, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.callManager = callManager;
            // The command calls the call manager directly; this class changes none of its own
            // state when cancelling.
            CancelCallCommand = new SafeCommandAsync(() => this.callManager.CancelOutgoingCallAsync());
        }

        public SafeCommandAsync CancelCallCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.OutgoingCallPage;

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // Any other parameter leaves LiveParameter at its previous value.
            if (parameter is OutgoingCallLiveParameter outgoingCallLiveParameter)
            {
                LiveParameter = outgoingCallLiveParameter;
                // The property has a plain private setter, so the change notification is raised by
                // hand for bindings to refresh.
                RaisePropertyChanged(nameof(LiveParameter));
            }
        }
    }
}
