/*
 * Runs a pairing page that pairs this device by showing a QR code. GenerateQrCodeCommand first
 * drops any existing pairing, then fetches a token from the HTTP manager and builds QrData from
 * the device id, tenant id and token before making the code visible. Initialize subscribes to the
 * pairing manager's status event, and Cleanup and Reset remove that same handler. Each status
 * change re-raises the live PairingState and IsPaired values and may show a dialog. PairingState
 * and IsPaired are not stored here; they read the pairing manager's current state each time.
 */
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.PairWithGlasses
{
    public class PairWithGlassesViewModel : BaseNotificationViewModel
    {
        private readonly IPairingManager pairingManager;
        private readonly IHttpManager httpManager;

        private bool isQrCodeVisible;
        private string qrData;

        public DevicePairingState PairingState => pairingManager.State;

        /// <summary>
        /// ConnectionLost counts as paired, so GenerateQrCode still unpairs before it fetches a new
        /// token when only the connection was lost.
        /// </summary>
        public bool IsPaired => PairingState == DevicePairingState.Paired || PairingState == DevicePairingState.ConnectionLost;

        public string QrData
        {
            get => qrData;
            private set => Set(ref qrData, value);
        }

        public bool IsQrCodeVisible
        {
            get => isQrCodeVisible;
            private set => Set(ref isQrCodeVisible, value);
        }

        public SafeCommandAsync GenerateQrCodeCommand { get; }

        public SafeCommandAsync UnpairCommand { get; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.PairWithGlassesPage;

        public PairWithGlassesViewModel(IDataManager manager, INavigationServiceAsync navigationService,
            ILogger logger, IDialogService dialogService, INotificationManager notificationManager,
            IConnectivity connectivity, IDeviceManager deviceManager, IHttpManager httpManager, IPairingManager pairingManager,
            IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.httpManager = httpManager;
            this.pairingManager = pairingManager;

            GenerateQrCodeCommand = new SafeCommandAsync(GenerateQrCode);
            // Unpair runs here without the IsLoading flag and without the HandleApiException
            // handling that GenerateQrCode wraps around its own Unpair call.
            UnpairCommand = new SafeCommandAsync(async () => await this.pairingManager.Unpair());
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // The handler stays attached until Cleanup or Reset removes this same delegate.
            pairingManager.PairStatusChanged += PairStatusChanged;
        }

        public override void Cleanup()
        {
            pairingManager.PairStatusChanged -= PairStatusChanged;
            base.Cleanup();
        }

        internal override void Reset()
        {
            base.Reset();

            pairingManager.PairStatusChanged -= PairStatusChanged;
            // The backing field is written directly, so no change notification fires for QrData,
            // unlike IsQrCodeVisible on the next line.
            qrData = null;
            IsQrCodeVisible = false;
        }

        private async Task GenerateQrCode()
        {
            try
            {
                // IsLoading is set before any awaited call, and the finally block clears it on
                // both success and failure.
                IsLoading = true;

                // An existing pairing, including one in ConnectionLost, is removed before a new
                // token is requested.
                if (IsPaired)
                {
                    await pairingManager.Unpair();
                }

                string token = await httpManager.GetActiveToken(true);

                // The three values are joined with single spaces, for example device "A1", tenant
                // "t7" and token "xyz" give "A1 t7 xyz".
                QrData = $"{pairingManager.DeviceId} {httpManager.TenantId} {token}";

                // Visibility is switched on only after QrData holds the new value, so a failure
                // earlier in the try leaves the visibility unchanged.
                IsQrCodeVisible = true;
            }
            catch (Exception e)
            {
                // Failures from unpairing, fetching the token or building the string all end here,
                // and QrData and IsQrCodeVisible keep their previous values.
                HandleApiException(e);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void PairStatusChanged(object sender, DevicePairingState e)
        {
            // Both properties are computed from pairingManager.State, so they have to be raised
            // explicitly whenever the state changes.
            RaisePropertyChanged(nameof(PairingState));
            RaisePropertyChanged(nameof(IsPaired));

            // The connection-lost dialog appears whether or not a QR code is showing.
            if (e == DevicePairingState.ConnectionLost)
            {
                DialogService.ShowSingleButtonDialog(AppResources.DeviceConnectionLostPopupMessage,
                    AppResources.DeviceConnectionLostPopupTitle, AppResources.PopupCloseButtonTitle);
            }

            else if (IsQrCodeVisible && e == DevicePairingState.Paired)
            {
                // A Paired event hides the code and shows the success dialog only while the QR
                // code is visible; with the code hidden, no dialog appears.
                IsQrCodeVisible = false;
                DialogService.ShowSingleButtonDialog(AppResources.DevicePairedPopupTitle, AppResources.SuccessPopupTitle, AppResources.PopupCloseButtonTitle);
            }
        }
    }
}
