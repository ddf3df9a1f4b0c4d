/*
 * Keeps this device paired with one remote device over the signalling channel and tracks whether
 * that peer is still reachable. A pair handshake stores the peer's id in settings and moves State
 * to Paired. From then on, each side schedules its own ping 5 s after receiving one, and the
 * timers armed when a ping is sent drop State to ConnectionLost after 15 s and force an unpair
 * after 60 s without a newer ping. Connectivity loss, signalling reconnects, app background and
 * foreground messages, and suspend and resume tags from the peer stop or restart this ping loop.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using CallHandling;
    using Enums;
    using GalaSoft.MvvmLight.Messaging;
    using Logger;
    using Manager;
    using Messages;
    using Payloads;
    using Plugin.Connectivity.Abstractions;
    using Plugin.Settings.Abstractions;

    public class PairingManager : PairedDeviceBaseManager, IPairingManager
    {
        /// <summary>
        /// Base ping interval in milliseconds; the no-response and unpair timeouts are 3x and 12x
        /// this, i.e. 15000 ms and 60000 ms.
        /// </summary>
        private const int PingDelay = 5000;

        private readonly ISettings settings;
        private readonly IConnectivity connectivity;

        /// <summary>
        /// Backing field for State; most checks read it directly, while every write goes through
        /// the State setter so the change is logged and announced.
        /// </summary>
        private DevicePairingState state;

        /// <summary>
        /// Three timer sources: pingCts sends the next ping, noResponseCts marks the peer lost and
        /// unpairCts forces an unpair; each acts through a callback registered on its token and is
        /// triggered by CancelAfter.
        /// </summary>
        private CancellationTokenSource noResponseCts;
        private CancellationTokenSource pingCts;
        private CancellationTokenSource unpairCts;

        public PairingManager(Conference.ISignalling signalManager, ILogger logger, IAccountManager accountManager,
            ISettings settings, IConnectivity connectivity, IDeviceManager deviceManager)
            : base(logger, accountManager, signalManager)
        {
            this.settings = settings;
            this.connectivity = connectivity;

            // The local device id is generated once as a GUID and persisted, so it stays the same
            // across restarts and the peer can keep addressing it.
            this.DeviceId = this.settings.GetValueOrDefault(this.devicePairingIdSettingsKey, string.Empty);
            if (string.IsNullOrEmpty(this.DeviceId))
            {
                this.DeviceId = Guid.NewGuid().ToString();
                this.settings.AddOrUpdateValue(this.devicePairingIdSettingsKey, this.DeviceId);
            }

            this.connectivity.ConnectivityChanged += this.ConnectivityChanged;

            // A peer id left in settings from an earlier pairing starts the manager as
            // ConnectionLost, which makes PingRemoteDevice send at once (delay 0) instead of after
            // 5 s; Glass devices skip this restore.
            if (!string.IsNullOrEmpty(this.PairedDeviceId) && !deviceManager.IsGlass)
            {
                this.State = DevicePairingState.ConnectionLost;
                this.PingRemoteDevice();
                Messenger.Default.Register<AppDidEnterBackgroundMessage>(this, this.HandleAppEnterBackground);
                Messenger.Default.Register<AppDidEnterForegroundMessage>(this, this.HandleAppEnterForeground);
            }
        }

        public event EventHandler<DevicePairingState> PairStatusChanged;

        protected override string Channel => "/paireddevice";

        /// <summary>
        /// Instance field initializers run before the constructor body, so the constructor can read
        /// these keys even though they are declared below it.
        /// </summary>
        private readonly string devicePairingIdSettingsKey = "DevicePairingId";
        private readonly string devicePairedIdSettingsKey = "DevicePairedId";

        public string DeviceId { get; }

        /// <summary>
        /// Kept in settings rather than in a field, so the pairing survives restarts; an empty
        /// string means there is no peer.
        /// </summary>
        public string PairedDeviceId
        {
            get => this.settings.GetValueOrDefault(this.devicePairedIdSettingsKey, string.Empty);
            private set => this.settings.AddOrUpdateValue(this.devicePairedIdSettingsKey, value);
        }

        public DevicePairingState State
        {
            get => this.state;
            private set
            {
                // When Set returns false, the log line and PairStatusChanged are both skipped.
                if (!this.Set(ref this.state, value)) return;

                this.Logger.Info("Pair state changed to: " + Enum.GetName(typeof(DevicePairingState), value));
                this.PairStatusChanged?.Invoke(this, value);
            }
        }

        public async Task Pair(string remoteDeviceId)
        {
            // Pairing starts only from NotPaired; a repeated call while Pairing or paired is
            // ignored. The handshake completes when the peer answers with the same pairDevice tag,
            // handled in HandlePairDevicePayload.
            if (this.state != DevicePairingState.NotPaired) return;

            this.Logger.Info($"Trying to pair with {remoteDeviceId}");

            this.State = DevicePairingState.Pairing;

            await this.SendSignallingMessage(new PairedDeviceBaseSignalingPayload(remoteDeviceId, this.DeviceId,
                PairedDeviceBaseSignalingPayload.TagPairDevice));
        }

        public async Task Unpair()
        {
            if (this.state == DevicePairingState.NotPaired)
                return;

            this.Logger.Info($"Trying to unpair with {this.PairedDeviceId}");

            // The unpair notice goes out before local state is cleared, because SetUnpaired
            // empties the PairedDeviceId that addresses this message.
            await this.SendSignallingMessage(new PairedDeviceBaseSignalingPayload(this.PairedDeviceId, this.DeviceId,
                PairedDeviceBaseSignalingPayload.TagPairedDeviceUnpair));

            this.SetUnpaired();
        }

        public void Reconnect()
        {
            if (this.state != DevicePairingState.ConnectionLost) return;

            this.PingRemoteDevice();
        }

        internal override async Task SignalManagerConnectionChanged(ConnectionState connectionState)
        {
            await base.SignalManagerConnectionChanged(connectionState);

            // After the signalling connection changes, a lost peer is pinged at once rather than
            // waiting for a timer.
            if (this.state == DevicePairingState.ConnectionLost)
                this.PingRemoteDevice();
        }

        protected override async Task HandleSignallingMessage(PairedDeviceBaseSignalingPayload payload)
        {
            // Because && binds tighter than ||, a message is dropped when it is not addressed to
            // this DeviceId, or when this device is Paired or ConnectionLost and the sender is not
            // the stored peer. While NotPaired or Pairing any sender is accepted, so a pairDevice
            // request can come from a new device; ids compare case-insensitively.
            if (!this.DeviceId.Equals(payload.ReceiverId, StringComparison.CurrentCultureIgnoreCase) ||
                this.state != DevicePairingState.NotPaired &&
                this.state != DevicePairingState.Pairing &&
                !payload.SenderId.Equals(this.PairedDeviceId, StringComparison.CurrentCultureIgnoreCase))
                return;

            if (payload.Tag == PairedDeviceBaseSignalingPayload.TagPairDevice)
                await this.HandlePairDevicePayload(payload);
            else if (payload.Tag == PairedDeviceBaseSignalingPayload.TagPairedDevicePing)
                this.HandlePingDevicePayload(payload);
            else if (payload.Tag == PairedDeviceBaseSignalingPayload.TagPairedDeviceUnpair)
                this.HandleUnpairDevicePayload(payload);
            else if (payload.Tag == PairedDeviceBaseSignalingPayload.TagHostAppSuspended)
            {
                this.Logger.Info($"Remote device {this.PairedDeviceId} suspended. Ping stopped.");
                // A suspended peer will not answer, so all three timers are dropped, which also
                // keeps the unpair timeout from firing while the peer is suspended.
                this.StopPingRemoteDevice();
            }
            else if (payload.Tag == PairedDeviceBaseSignalingPayload.TagHostAppResumed)
            {
                this.Logger.Info($"Remote device {this.PairedDeviceId} resumed. Ping started.");
                this.PingRemoteDevice();
            }
        }

        private void SetUnpaired()
        {
            Messenger.Default.Unregister<AppDidEnterBackgroundMessage>(this, this.HandleAppEnterBackground);
            Messenger.Default.Unregister<AppDidEnterForegroundMessage>(this, this.HandleAppEnterForeground);

            this.PairedDeviceId = string.Empty;
            // State becomes NotPaired before the timers stop, and PingRemoteDevice returns early
            // in NotPaired, so later calls cannot restart the ping loop.
            this.State = DevicePairingState.NotPaired;
            this.StopPingRemoteDevice();
        }

        private void ConnectivityChanged(object sender, Plugin.Connectivity.Abstractions.ConnectivityChangedEventArgs e)
        {
            // Only a Paired peer is downgraded when the network drops; regaining the network does
            // not restore Paired here, a received ping does.
            if (this.state != DevicePairingState.Paired || e.IsConnected) return;

            this.State = DevicePairingState.ConnectionLost;
        }

        private void HandlePingDevicePayload(PairedDeviceBaseSignalingPayload message)
        {
            if (this.state == DevicePairingState.NotPaired)
                return;

            // A ping from the peer shows it is reachable, so ConnectionLost returns to Paired;
            // since State is then no longer ConnectionLost, the next own ping is scheduled 5000 ms
            // later.
            if (this.state == DevicePairingState.ConnectionLost)
                this.State = DevicePairingState.Paired;

            this.Logger.Info($"Received ping message from {message.SenderId}");

            this.PingRemoteDevice();
        }

        private void HandleUnpairDevicePayload(PairedDeviceBaseSignalingPayload message)
        {
            this.Logger.Info($"Received unpair message from {message.SenderId}");
            this.SetUnpaired();
        }

        private async Task HandlePairDevicePayload(PairedDeviceBaseSignalingPayload message)
        {
            // Both sides send pairDevice: B, while NotPaired, gets A's request, becomes Paired and
            // replies; A, while Pairing, gets the reply, becomes Paired and answers again; B, now
            // Paired, returns here and the exchange ends.
            if (this.state == DevicePairingState.Paired || this.state == DevicePairingState.ConnectionLost)
                return;

            this.Logger.Info($"Received pair message from {message.SenderId}");

            this.PairedDeviceId = message.SenderId;
            this.State = DevicePairingState.Paired;

            await this.SendSignallingMessage(new PairedDeviceBaseSignalingPayload(this.PairedDeviceId, this.DeviceId, PairedDeviceBaseSignalingPayload.TagPairDevice));
            this.PingRemoteDevice();
            // Background and foreground handlers are registered only once paired and are removed
            // again in SetUnpaired.
            Messenger.Default.Register<AppDidEnterBackgroundMessage>(this, this.HandleAppEnterBackground);
            Messenger.Default.Register<AppDidEnterForegroundMessage>(this, this.HandleAppEnterForeground);
        }

        private void PingRemoteDevice()
        {
            if (this.state == DevicePairingState.NotPaired)
                return;

            // Disposing the previous source before creating a new one drops a ping still waiting,
            // so only one ping is scheduled at a time.
            if (this.pingCts != null)
            {
                this.pingCts?.Dispose();
                this.pingCts = null;
            }

            this.pingCts = new CancellationTokenSource();

            // The token callback is the ping itself: it runs when CancelAfter elapses, sends the
            // ping, then replaces both timeout sources. The loop is driven by replies, since each
            // received ping schedules the next own ping, which restarts both countdowns; a silent
            // peer is never pinged again and the countdowns run out.
            this.pingCts.Token.Register(async () =>
            {
                this.pingCts?.Dispose();
                this.pingCts = null;

                this.Logger.Info($"Pinging paired device {this.PairedDeviceId}");

                await this.SendSignallingMessage(new PairedDeviceBaseSignalingPayload(this.PairedDeviceId, this.DeviceId,
                    PairedDeviceBaseSignalingPayload.TagPairedDevicePing));

                this.noResponseCts?.Dispose();
                this.noResponseCts = new CancellationTokenSource();
                this.noResponseCts.Token.Register(this.NoPingResponseHandler);
                this.noResponseCts.CancelAfter(PingDelay * 3);

                this.unpairCts?.Dispose();
                this.unpairCts = new CancellationTokenSource();
                this.unpairCts.Token.Register(this.UnpairTimeoutHandler);
                this.unpairCts.CancelAfter(PingDelay * 12); // One minute without response -> unpair
            });

            // ConnectionLost probes the peer immediately; in every other state the ping waits
            // PingDelay. For example, after a received ping State is Paired, so the delay is 5000
            // ms.
            var delay =
                this.State == DevicePairingState.ConnectionLost
                    ? 0
                    : PingDelay;

            this.pingCts.CancelAfter(delay);
        }

        private void StopPingRemoteDevice()
        {
            try
            {
                this.pingCts?.Dispose();
                this.pingCts = null;

                this.noResponseCts?.Dispose();
                this.noResponseCts = null;

                this.unpairCts?.Dispose();
                this.unpairCts = null;
            }
            catch (ObjectDisposedException e)
            {
                this.Logger.Error("Failed to dispose tokens on unpair", e);
            }
        }

        /// <summary>
        /// Runs 15000 ms after the last ping sent; only a Paired peer drops to ConnectionLost, and
        /// the unpair timer keeps running.
        /// </summary>
        private void NoPingResponseHandler()
        {
            if (this.state != DevicePairingState.Paired) return;

            this.Logger.Info($"No ping response from {this.PairedDeviceId}");
            this.State = DevicePairingState.ConnectionLost;

        }

        private async void UnpairTimeoutHandler()
        {
            // Runs 60000 ms after the last ping sent; Unpair notifies the peer and then clears the
            // local pairing.
            if (this.state == DevicePairingState.NotPaired)
                return;

            this.Logger.Info($"No ping response from {this.PairedDeviceId} for 1 minute, forcing unpair...");

            await this.Unpair();
        }

        private async void HandleAppEnterBackground(AppDidEnterBackgroundMessage obj)
        {
            // Timers stop before the peer is told, and the suspend tag makes the peer stop its own
            // timers, so neither side times out while this app is in the background.
            this.StopPingRemoteDevice();
            this.Logger.Info($"App suspended. Sending suspend message to {this.PairedDeviceId}." );

            await this.SendSignallingMessage(new PairedDeviceBaseSignalingPayload(this.PairedDeviceId, this.DeviceId,
                PairedDeviceBaseSignalingPayload.TagHostAppSuspended));
        }

        private async void HandleAppEnterForeground(AppDidEnterForegroundMessage obj)
        {
            // Restarting the ping and sending the resume tag makes the peer restart its pings too,
            // so the exchange resumes from both sides.
            this.PingRemoteDevice();
            this.Logger.Info($"App resumed. Sending resume message to {this.PairedDeviceId}.");

            await this.SendSignallingMessage(new PairedDeviceBaseSignalingPayload(this.PairedDeviceId, this.DeviceId,
                PairedDeviceBaseSignalingPayload.TagHostAppResumed));
        }
    }
}
