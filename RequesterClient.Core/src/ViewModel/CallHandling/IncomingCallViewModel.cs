/*
 * Drives the incoming call screen, showing who is calling and letting the user answer or decline.
 * Initialize first checks with the group call manager that an invite is still pending and goes
 * back if not, then loads the caller's profile for the name and image. Declining goes straight to
 * the call manager; when a device is paired, answering lets the user choose whether the paired
 * device or the phone accepts the call.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.CallHandling
{
    public class IncomingCallViewModel : BaseViewModel
    {
        private readonly IGroupCallManager callManager;

        private readonly IPairedDeviceCallManager pairedDeviceCallManager;
        private readonly IPairingManager pairingManager;

        public IncomingCallViewModel(IDataManager manager, INavigationServiceAsync navigationService, IGroupCallManager callManager,
            ILogger logger, IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity,
            IDeviceManager deviceManager, IPairedDeviceCallManager pairedDeviceCallManager, IPairingManager pairingManager, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.pairedDeviceCallManager = pairedDeviceCallManager;
            this.callManager = callManager;
            this.pairingManager = pairingManager;
            AnswerCallCommand = new SafeCommandAsync(AnswerCall);
            // Declining is bound directly to the call manager, with no confirmation or state check
            // in this class.
            DeclineCallCommand = new SafeCommandAsync(this.callManager.DeclineCallInviteAsync);
        }

        private string userCalling;
        public string UserCalling
        {
            get => userCalling;
            private set => Set(ref userCalling, value);
        }

        private string[] userCallingImages;

        public string[] UserCallingImages
        {
            get => userCallingImages;
            private set => Set(ref userCallingImages, value);
        }

        private string statusMessage;
        public string StatusMessage
        {
            get => statusMessage;
            set
            {
                if (value == statusMessage)
                {
                    return;
                }

                statusMessage = value;
                RaisePropertyChanged(nameof(StatusMessage));
            }
        }

        public SafeCommandAsync AnswerCallCommand { get; }

        public SafeCommandAsync DeclineCallCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.IncomingCallPage;

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // If we don't have a pending invite here, the caller cancelled the call while we were in another page
            if (callManager.CallState != CallState.PendingInvite)
            {
                await NavigationService.GoBack();
                return;
            }

            // Without an IncomingCallParameter the page keeps its previous caller details and
            // status text.
            if (parameter is IncomingCallParameter incomingCallParameter)
            {
                // The status text is set before the profile lookup, so it is visible while the
                // lookup is awaited.
                StatusMessage = AppResources.CallHandlingIsCalling;

                try
                {
                    ProfileModel callerProfileModel = await Manager.GetParticipant(incomingCallParameter.UserId);
                    // A null profile shows the unknown-caller text and the placeholder image
                    // instead of failing.
                    UserCalling = callerProfileModel != null ? callerProfileModel.Name : AppResources.UnknownCaller;
                    UserCallingImages = new[] {callerProfileModel?.ProfileImageUrl ??
                                                         ImageResources.ProfilePageUserImagePlaceholder};
                }
                catch (System.Exception exception)
                {
                    // A lookup failure is only logged; the name and images keep whatever values
                    // they had.
                    Logger.Error("Unhandled exception while getting user profile data: ", exception);
                }
            }
        }

        protected virtual async Task AnswerCall()
        {
            // Give first choice of push or pull call acceptance only if device paired
            if (pairingManager.State == DevicePairingState.Paired)
            {
                // The option labels are dictionary keys, so the two resource strings must differ
                // or the initializer throws; the values are the codes the action sheet returns.
                var action = new System.Collections.Generic.Dictionary<string, int>
                {
                    {AppResources.AcceptWithPhone, 0},
                    {AppResources.AcceptWithVuzix, 1}
                };

                // The -1 passed here is the same value the next check treats as a dismissed sheet.
                int response = await DialogService.ShowActionSheet(action, -1);

                if (response == -1)
                {
                    return; // Dismissed
                }

                // Code 1 hands acceptance to the paired device; code 0 falls through to accepting
                // on the phone, the same path taken when no device is paired.
                if (response == 1)
                {
                    await pairedDeviceCallManager.AcceptCall();
                    return;
                }
            }

            await callManager.AcceptCallInviteAsync();
        }
    }
}
