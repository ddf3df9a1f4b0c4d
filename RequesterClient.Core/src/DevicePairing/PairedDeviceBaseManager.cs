/*
 * Provides shared signalling for paired-device managers: a subclass supplies a channel suffix, and
 * messages go to and come from a topic made of the current user id plus that suffix. Each time the
 * connection becomes Connected, the manager subscribes to that topic. Outgoing payloads are
 * stamped with the user id, serialized to JSON and published there. Incoming JSON is read once for
 * its tag, then deserialized again into that tag's payload type and passed to the subclass's
 * HandleSignallingMessage; unknown tags are dropped.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing.Payloads;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing
{
    public abstract class PairedDeviceBaseManager : SafeObservableObject
    {
        private readonly ISignalling signalManager;
        private readonly IAccountManager accountManager;

        protected abstract string Channel { get; }

        protected ILogger Logger { get; }

        protected PairedDeviceBaseManager(ILogger logger, IAccountManager accountManager, ISignalling signalManager)
        {
            // Tagged with the runtime type name, so a subclass logs under its own name, e.g.
            // HostDeviceCallManager.
            Logger = logger.Tag(GetType().Name);

            this.accountManager = accountManager;
            this.signalManager = signalManager;
            // Events go through the virtual method, so overrides such as the call manager's also
            // run on every connection change.
            this.signalManager.ConnectionChanged += async (sender, args) =>
            {
                await SignalManagerConnectionChanged(args);
            };
        }

        internal virtual async Task SignalManagerConnectionChanged(ConnectionState connectionState)
        {
            if (connectionState != ConnectionState.Connected)
            {
                return;
            }

            var userId = await accountManager.GetUserId();
            // Without a user id there is no topic to subscribe to.
            if (userId == Guid.Empty)
            {
                return;
            }

            try
            {
                // Subscribe failures are logged, not rethrown, so a failed subscription leaves the
                // manager deaf until the next Connected event.
                await signalManager.Subscribe(userId + Channel, SignalManagerMessageReceived);
            }
            catch (Exception e)
            {
                Logger.Error("Unable to subscribe at signalling channel: " + userId + Channel +
                                     " with error: " + e.Message);
            }
        }

        protected virtual async Task SendSignallingMessage(SignalingPayload payload)
        {
            try
            {
                var userId = await accountManager.GetUserId();

                if (userId == Guid.Empty)
                {
                    return;
                }

                // Writes the user id into the caller's payload object before serializing it.
                payload.UserId = userId.ToString();

                var messagePayload = JsonConvert.SerializeObject(payload);
                // Publishes to the same topic this manager subscribes to, so the sender also
                // receives its own message and subclasses must filter by sender and receiver.
                await signalManager.Publish(userId + Channel, messagePayload, "");
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so awaiting callers always complete normally.
                Logger.Error("Failed to send signalling message", e);
            }
        }

        protected abstract Task HandleSignallingMessage(PairedDeviceBaseSignalingPayload payload);

        private void SignalManagerMessageReceived(string obj)
        {
            // First pass reads only the tag to choose the concrete type for the second
            // deserialization.
            string tag = JsonConvert.DeserializeObject<SignalingPayload>(obj).Tag;


            switch (tag)
            {
                case PairedDeviceBaseSignalingPayload.TagPairedDeviceCallStarted:
                    // The returned task is not awaited, so completion and errors of the subclass
                    // handler are not observed here.
                    HandleSignallingMessage(JsonConvert.DeserializeObject<PairedDeviceCallStartedPayload>(obj));
                    break;
                case PairedDeviceBaseSignalingPayload.TagPairedDeviceInviteCall:
                    HandleSignallingMessage(JsonConvert.DeserializeObject<PairedDeviceInviteCallPayload>(obj));
                    break;
                case PairedDeviceBaseSignalingPayload.TagPairedDeviceCallState:
                    HandleSignallingMessage(JsonConvert.DeserializeObject<PairedDeviceCallStatePayload>(obj));
                    break;
                case PairedDeviceBaseSignalingPayload.TagPairedDeviceFile:
                    HandleSignallingMessage(JsonConvert.DeserializeObject<PairedDeviceFilePayload>(obj));
                    break;
                case PairedDeviceBaseSignalingPayload.TagPairedDeviceAcceptCall:
                // These tags carry no fields beyond the base payload, so they all deserialize to
                // the base type.
                case PairedDeviceBaseSignalingPayload.TagPairedDeviceCallEnded:
                case PairedDeviceBaseSignalingPayload.TagPairDevice:
                case PairedDeviceBaseSignalingPayload.TagPairedDevicePing:
                case PairedDeviceBaseSignalingPayload.TagPairedDeviceUnpair:
                case PairedDeviceBaseSignalingPayload.TagHostAppSuspended:
                case PairedDeviceBaseSignalingPayload.TagHostAppResumed:
                    HandleSignallingMessage(JsonConvert.DeserializeObject<PairedDeviceBaseSignalingPayload>(obj));
                    break;
            }
        }
    }
}
