/*
 * Tracks a call running on the paired device and keeps a local notification and a call flag in
 * step with it, using the signalling channel from the base class. Accept, invite and send-file
 * each publish one payload carrying the paired device id and this device's id. Incoming payloads
 * are kept only when the paired device sent them to this device. A call-started payload shows the
 * notification, sets isCallActive and subscribes to pairing and app lifecycle events. Call-ended,
 * an inactive call state, unpairing or a missing state reply all go through EndCall, which undoes
 * those steps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing.Payloads;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing
{
    public class HostDeviceCallManager : PairedDeviceBaseManager, IPairedDeviceCallManager
    {
        private readonly INotificationManager notificationManager;
        private readonly INavigationServiceAsync navigationService;
        /// <summary>
        /// A single notification instance is reused for every call: its title is set on each call
        /// start, and the same object is dismissed in EndCall.
        /// </summary>
        private readonly Notification activeCallNotification;
        private readonly IPairingManager pairingManager;
        /// <summary>
        /// Only used doubled, as the 10000 ms wait for a call-state reply.
        /// </summary>
        private readonly int fetchDelay = 5000;
        private CancellationTokenSource callStatusFetchCts;
        private CancellationTokenSource noResponseCts;
        /// <summary>
        /// Set by a call-started payload and cleared by EndCall; a reconnect triggers a state query
        /// only while this is true.
        /// </summary>
        private bool isCallActive;

        /// <summary>
        /// The base class appends this to the user id to form the topic, e.g.
        /// "&lt;userId&gt;/paireddevice/call".
        /// </summary>
        protected override string Channel => "/paireddevice/call";

        public HostDeviceCallManager(ILogger logger, IAccountManager accountManager, ISignalling signalManager, INotificationManager notificationManager,
            INavigationServiceAsync navigationService, IPairingManager pairingManager) : base(logger, accountManager, signalManager)
        {
            this.pairingManager = pairingManager;
            this.notificationManager = notificationManager;
            this.navigationService = navigationService;

            // The title starts empty and is replaced with the incident number on each call start.
            activeCallNotification = new LocalAppNotification(LocalAppNotificationType.ActiveCall, "", AppResources.NotificationPairedDeviceCallText);
        }

        public async Task AcceptCall()
        {
            await SendSignallingMessage(
                new PairedDeviceBaseSignalingPayload(pairingManager.PairedDeviceId,
                    pairingManager.DeviceId, PairedDeviceBaseSignalingPayload.TagPairedDeviceAcceptCall));
        }

        public async Task Call(long incidentId)
        {
            await SendSignallingMessage(
                new PairedDeviceInviteCallPayload(pairingManager.PairedDeviceId,
                    pairingManager.DeviceId, incidentId));
        }

        public async Task SendFile(long incidentId, Guid fileId, string fileName, DateTime createDate)
        {
            await SendSignallingMessage(new PairedDeviceFilePayload(pairingManager.PairedDeviceId, pairingManager.DeviceId, incidentId, fileId, fileName, createDate));
        }

        internal override async Task SignalManagerConnectionChanged(ConnectionState connectionState)
        {
            await base.SignalManagerConnectionChanged(connectionState);

            // The base override always runs so the subscription is renewed. A state query follows
            // only for an active call, so a call that ended on the other device while this one was
            // disconnected is detected through the reply or the timeout.
            if (!isCallActive || connectionState != ConnectionState.Connected)
            {
                return;
            }

            StartFetchForCallState();
        }

        protected override Task HandleSignallingMessage(PairedDeviceBaseSignalingPayload payload)
        {
            // Both devices publish and subscribe on the same user topic, so this device also
            // receives its own messages. Requiring ReceiverId to be this device and SenderId to be
            // the paired device drops those, along with traffic from any other device.
            if (!pairingManager.DeviceId.Equals(payload.ReceiverId, StringComparison.CurrentCultureIgnoreCase) ||
                !payload.SenderId.Equals(pairingManager.PairedDeviceId, StringComparison.CurrentCultureIgnoreCase))
            {
                // The method is not async, so a completed task is returned directly.
                return Task.FromResult(0);
            }

            try
            {
                switch (payload)
                {
                    case PairedDeviceCallStartedPayload callStartedPayload:
                        HandleCallStartedPayload(callStartedPayload);
                        break;
                    case PairedDeviceCallStatePayload callStatePayload:
                        HandleCallStatePayload(callStatePayload);
                        break;
                    // Call-ended arrives as the base payload type and is recognised only by its
                    // tag. Invite, file, accept, ping and the other tags are ignored by this
                    // manager.
                    default:
                        if (payload.Tag == PairedDeviceBaseSignalingPayload.TagPairedDeviceCallEnded)
                        {
                            HandleCallEndedPayload(payload);
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                // Exceptions from any handler are logged and swallowed, and the method still
                // returns a completed task.
                Logger.Error("Failed to deserialize signalling message", e);
            }

            return Task.FromResult(0);
        }

        private void HandleCallStartedPayload(PairedDeviceCallStartedPayload payload)
        {
            // Removed again in EndCall, so unpairing ends only the call that is currently tracked.
            pairingManager.PairStatusChanged += PairStatusChangedHandler;

            activeCallNotification.Title = $"#{payload.IncidentId}";
            notificationManager.HandleNotification(activeCallNotification);

            isCallActive = true;

            // Passing false lets the messenger hold the target weakly. Both registrations are
            // removed in EndCall, so lifecycle events drive state queries only during a call.
            Messenger.Default.Register<AppDidEnterBackgroundMessage>(this, HandleAppEnterBackground, false);
            Messenger.Default.Register<AppDidEnterForegroundMessage>(this, HandleAppEnterForeground, false);
        }

        private void HandleCallEndedPayload(PairedDeviceBaseSignalingPayload payload)
        {
            EndCall();
        }

        private void HandleCallStatePayload(PairedDeviceCallStatePayload callStatePayload)
        {
            // Any state reply disposes the pending timeout. A reply with IsCallActive true leaves
            // the call running.
            StopFetchForCallState();

            if (!callStatePayload.IsCallActive)
            {
                EndCall();
            }
        }

        private void EndCall()
        {
            // Reverses every step of HandleCallStartedPayload and also stops any pending query or
            // timeout.
            isCallActive = false;

            Messenger.Default.Unregister<AppDidEnterBackgroundMessage>(this, HandleAppEnterBackground);
            Messenger.Default.Unregister<AppDidEnterForegroundMessage>(this, HandleAppEnterForeground);

            pairingManager.PairStatusChanged -= PairStatusChangedHandler;
            notificationManager.DismissNotification(activeCallNotification, true);
            StopFetchForCallState();
        }

        private void PairStatusChangedHandler(object sender, DevicePairingState e)
        {
            // Only NotPaired ends the call; other pairing states leave it running.
            if (e == DevicePairingState.NotPaired)
            {
                EndCall();
            }
        }

        /// <summary>
        /// Requests the call state from the paired device and ends the call if no response arrives in time.
        /// This method expects a PairedDeviceCallStatePayload on the same channel where signalling should happen normally.
        /// </summary>
        private void StartFetchForCallState()
        {
            // Drops a source left over from an earlier start before creating a new one.
            if (callStatusFetchCts != null)
            {
                callStatusFetchCts?.Dispose();
                callStatusFetchCts = null;
            }

            callStatusFetchCts = new CancellationTokenSource();

            // Cancel runs registered callbacks synchronously, so the query is sent at once from
            // within Cancel below, not after a delay.
            callStatusFetchCts.Token.Register(async () =>
            {
                // The source disposes itself inside its own callback and is cleared, so Stop and a
                // later Start find nothing to clean up.
                callStatusFetchCts?.Dispose();
                callStatusFetchCts = null;

                Logger.Info("Fetching for call state " + pairingManager.PairedDeviceId);
                await SendSignallingMessage(new PairedDeviceCallStatePayload(pairingManager.PairedDeviceId, pairingManager.DeviceId, false));

                // A fresh timeout source replaces any previous one, so only the latest query can
                // end the call.
                noResponseCts?.Dispose();
                noResponseCts = new CancellationTokenSource();
                noResponseCts.Token.Register(NoFetchResponseHandler);
                // 5000 * 2 = 10000 ms. If no state reply or background event disposes this source
                // first, NoFetchResponseHandler runs.
                noResponseCts.CancelAfter(fetchDelay * 2);
            });

            callStatusFetchCts.Cancel();
        }

        private void StopFetchForCallState()
        {
            try
            {
                // Disposing a source before its CancelAfter timer fires stops the pending timeout.
                // Nulling the fields makes repeated calls harmless.
                callStatusFetchCts?.Dispose();
                callStatusFetchCts = null;
                noResponseCts?.Dispose();
                noResponseCts = null;
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Error("Failed to dispose tokens", ex);
            }
        }

        /// <summary>
        /// No state reply within the timeout counts as the call having ended.
        /// </summary>
        private void NoFetchResponseHandler()
        {
            EndCall();
        }

        private void HandleAppEnterBackground(AppDidEnterBackgroundMessage obj)
        {
            // Stops the timeout so that a suspended app, which cannot receive the reply, does not
            // end the call.
            StopFetchForCallState();
            Logger.Info("App suspended. Stopping fetch for call state.");
        }

        private void HandleAppEnterForeground(AppDidEnterForegroundMessage obj)
        {
            // Sends a fresh state query with a new 10 second timeout.
            StartFetchForCallState();
            Logger.Info("App resumed. Resuming fetch for call state.");
        }
    }
}
