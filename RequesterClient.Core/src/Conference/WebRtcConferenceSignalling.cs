/*
 * The base for conference signalling. Joining subscribes to the user's session channel, which
 * carries offer, answer and candidate messages, and to the conference channel, which reports peers
 * and notifications. Subclasses handle both through the abstract hooks. A static semaphore
 * serializes Join and Leave across all instances, and HasConferenceActive rejects a second Join
 * until Leave runs. A disconnect closes peer connections but does not unsubscribe.
 */
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Conference
{
    public abstract class WebRtcConferenceSignalling : IConferenceSignalling
    {
        public bool HasConferenceActive { get; private set; }
        protected ISignalling Signalling { get; }
        protected ILogger Logger { get; }

        private const int SemaphoreTimeout = 30000;
        private const string UserSessionChannelPrefix = "session/user/";
        /// <summary>
        /// The semaphore is static, so every instance and subclass shares this one slot rather than
        /// each conference having its own.
        /// </summary>
        private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        private readonly IAccountManager accountManager;

        protected string ConferenceChannelName { get; private set; }

        protected WebRtcConferenceSignalling(ISignalling signalling, ILogger logger, IAccountManager accountManager)
        {
            Signalling = signalling;
            Logger = logger.Tag(nameof(WebRtcConferenceSignalling));
            this.accountManager = accountManager;
        }

        public virtual async Task Join(string channel, Action<SignallingMessage> onConferenceNotification)
        {
            // If the semaphore is not acquired within 30 seconds, the join is abandoned.
            if (!await Semaphore.WaitAsync(SemaphoreTimeout))
            {
                throw new SignalException(-1, "Timed out waiting to join a conference!");
            }

            // The semaphore is released before throwing because the catch below does not cover
            // this check.
            if (HasConferenceActive)
            {
                Semaphore.Release();
                throw new SignalException(-1, "Already joined a conference!");
            }

            try
            {
                // The channel name is set before either subscription, so it is already in place
                // when messages start arriving.
                ConferenceChannelName = channel;

                var userId = await accountManager.GetUserId();

                // The handler is attached before subscribing. On failure, the catch calls Leave,
                // which detaches it.
                Signalling.ConnectionChanged += OnConnectionChanged;

                var userChannelArgs = new SignallingSubscribeArgs
                {
                    ChannelName = UserSessionChannelPrefix + userId.ToString(),
                    OnMessageReceived = OnUserSessionChannelMessageReceived,
                    ReceiveOwnMessages = false
                };

                // Direct messages arrive on this channel and are dispatched by tag in
                // OnUserSessionChannelMessageReceived. Own messages are excluded.
                await Signalling.Subscribe(userChannelArgs);

                var conferenceChannelArgs = new SignallingSubscribeArgs
                {
                    ChannelName = channel,
                    OnClientSubscribe = OnRemoteClientSubscribe,
                    OnClientUnsubscribe = OnRemoteClientUnsubscribe,
                    OnMessageReceived = onConferenceNotification,
                    ReceiveOwnMessages = false
                };

                await Signalling.Subscribe(conferenceChannelArgs);

                HasConferenceActive = true;
                Semaphore.Release();
            }
            catch (Exception)
            {
                // The semaphore must be released first because Leave waits on it; otherwise Leave
                // would block for the full 30 seconds.
                Semaphore.Release();
                await Leave(channel);
                throw;
            }
        }

        /// <summary>
        /// Unsubscribes both channels, detaches the disconnect handler, closes connections and
        /// clears state. It does not check HasConferenceActive, so it also serves as cleanup after
        /// a partly failed Join.
        /// </summary>
        public async Task Leave(string channel)
        {
            // After 30 seconds the leave goes on without the semaphore, and then does not release
            // it.
            var acquired = await Semaphore.WaitAsync(SemaphoreTimeout);
            // If an unsubscribe throws, the later steps are skipped and HasConferenceActive keeps
            // its value.
            try
            {
                var userId = await accountManager.GetUserId();
                await Signalling.Unsubscribe(UserSessionChannelPrefix + userId.ToString());
                await Signalling.Unsubscribe(channel);
                Signalling.ConnectionChanged -= OnConnectionChanged;
                CloseAllOpenConnections();
                ConferenceChannelName = string.Empty;
                HasConferenceActive = false;
                // The semaphore is released only when it was acquired, so a timed-out Leave cannot
                // add a second slot.
                if (acquired)
                {
                    Semaphore.Release();
                }
            }
            catch (Exception)
            {
                if (acquired)
                {
                    Semaphore.Release();
                }
                throw;
            }
        }

        /// <summary>
        /// Sends to one user through that user's session channel. Failures are only logged, and
        /// callers see no exception.
        /// </summary>
        protected async Task SendUserChannelMessage(string receiverUserId, string content, string tag)
        {
            try
            {
                Logger.Debug("Sending " + tag + " to Client " + receiverUserId);

                await Signalling.Publish(UserSessionChannelPrefix + receiverUserId, content, tag);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
        }

        /// <summary>
        /// Only a disconnect acts here. Subscriptions and HasConferenceActive stay unchanged.
        /// </summary>
        private void OnConnectionChanged(object sender, ConnectionState state)
        {
            if (state == ConnectionState.Disconnected)
            {
                CloseAllOpenConnections();
            }
        }

        /// <summary>
        /// Unknown tags are ignored. Exceptions from the hooks are logged here instead of reaching
        /// the signalling layer.
        /// </summary>
        private void OnUserSessionChannelMessageReceived(SignallingMessage message)
        {
            try
            {
                switch (message.Tag)
                {
                    case "candidate":
                        OnCandidateReceived(GetPeerFromMessage(message), message.Content);
                        break;

                    case "offer":
                        OnOfferReceived(GetPeerFromMessage(message), message.Content);
                        break;

                    case "answer":
                        OnAnswerReceived(GetPeerFromMessage(message), message.Content);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to process received session channel message", e);
            }
        }

        /// <summary>
        /// Builds a fresh peer for each message, so UserId and InstanceId are decoded again every
        /// time.
        /// </summary>
        private SignallingPeer GetPeerFromMessage(SignallingMessage message)
        {
            return new SignallingPeer(
                message.Sender.LocalClientId,
                message.Sender.RemoteClientId,
                message.Sender.BoundRecords);
        }

        #region abstract part

        protected abstract void OnCandidateReceived(SignallingPeer sender, string candidate);

        protected abstract void OnOfferReceived(SignallingPeer sender, string offer);

        protected abstract void OnAnswerReceived(SignallingPeer sender, string answer);

        protected abstract void OnRemoteClientSubscribe(SignallingPeer peer);

        protected abstract void OnRemoteClientUnsubscribe(SignallingPeer peer);

        /// <summary>
        /// Called from Leave and on every disconnect, even when no connection is open, so
        /// implementations must handle an empty set.
        /// </summary>
        protected abstract void CloseAllOpenConnections();

        #endregion abstract part
    }
}
