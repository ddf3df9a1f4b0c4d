/*
 * Runs WebRTC offer/answer signalling for a conference over IceLink connections. Inherited
 * callbacks for subscribe, offer, answer, candidate and unsubscribe events are mapped onto
 * connections held by the controller, looked up by the peer's instance id. A subscribing remote
 * client gets a new connection and a local offer. A received offer gets an answer, with the
 * connection created first if none exists. Connections are created through a helper that fetches
 * cached ICE servers, records the connection's external id against the remote user id, and wires
 * local candidate events so gathered candidates are sent to that user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FM.IceLink;
using RequesterClient.IceLink.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;

namespace RequesterClient.IceLink.Signalling
{
    public class IceLinkConferenceSignalling : WebRtcConferenceSignalling
    {
        private readonly IceLinkConnectionController connectionController;
        private readonly IIceServerCache iceServerCache;
        /// <summary>
        /// Maps a connection's ExternalId to the remote peer's user id, because the local-candidate
        /// handler receives only the connection and must find the recipient. Filled when a
        /// connection is created and cleared in CloseAllOpenConnections.
        /// </summary>
        private readonly Dictionary<string, string> connectionExternalIdToUserId = new Dictionary<string, string>();

        public IceLinkConferenceSignalling(IceLinkConnectionController connectionController, IIceServerCache iceServerCache, ISignalling signalling, ILogger logger, IAccountManager accountManager) :
            base(signalling, logger, accountManager)
        {
            this.connectionController = connectionController;
            this.iceServerCache = iceServerCache;
        }

        public override async Task Join(string channel, Action<SignallingMessage> onConferenceNotification)
        {
            await base.Join(channel, onConferenceNotification);
            // The result is discarded here; connection creation later calls the same cache method
            // with the same argument.
            await iceServerCache.GetCachedIceServers(false);
        }

        protected override void OnCandidateReceived(SignallingPeer sender, string candidate)
        {
            Logger.Debug($"Received candidate from {sender}");

            // Connections are keyed by instance id rather than user id, so a user signed in on
            // several instances gets one connection per instance.
            var connection = connectionController.GetByInstanceId(sender.InstanceId);

            if (connection == null)
            {
                Logger.Warn("No connection available for " + sender.RemoteClientId + ", instance id " + sender.InstanceId);
                // A candidate that arrives before its connection exists is dropped, not queued.
                return;
            }

            // The candidate JSON is applied through the IceLink promise; both outcomes are only
            // logged.
            connection.AddRemoteCandidate(Candidate.FromJson(candidate)).Then(e =>
            {
                Logger.Debug("Candidate added: " + candidate);
            }).Fail(e =>
            {
                Logger.Error("Could not process candidate from remote peer.", e);
            });
        }

        /// <summary>
        /// async void because it overrides a void callback; only the connection creation is
        /// awaited, and the rest is a promise chain whose failures are reported through Fail.
        /// </summary>
        protected override async void OnOfferReceived(SignallingPeer sender, string offer)
        {
            Logger.Debug($"Received offer from {sender}");

            var connection = connectionController.GetByInstanceId(sender.InstanceId);

            // Answering side: an offer from a peer that has no connection yet creates one here. A
            // null result (empty instance id) makes the ?. skip the whole chain.
            if (connection == null)
                connection = await CreateConnectionAndWireOnLocalCandidate(sender);

            // The remote offer must be set before CreateAnswer, and the answer set as local
            // description before it is sent back.
            connection?.SetRemoteDescription(SessionDescription.FromJson(offer)).Then(offerDescription =>
            {
                return connection.CreateAnswer();
            }).Then(answerDescription =>
            {
                return connection.SetLocalDescription(answerDescription);
            }).Then(async (answer) =>
            {
                try
                {
                    // Send failures are caught and logged inside the lambda itself.
                    await SendUserChannelMessage(sender.UserId, answer.ToJson(), "answer");
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not send answer " + ex.Message);
                }
            }).Fail(e =>
            {
                Logger.Error("Could not process offer from remote peer.", e);
            });
        }

        protected override void OnAnswerReceived(SignallingPeer sender, string answer)
        {
            Logger.Debug($"Received answer from {sender}");

            var connection = connectionController.GetByInstanceId(sender.InstanceId);

            // An answer only makes sense for a connection created when this side sent an offer;
            // without one it is logged and ignored.
            if (connection != null)
            {
                Logger.Debug($"Set remote description for {sender}");

                connection.SetRemoteDescription(SessionDescription.FromJson(answer)).Fail(e =>
                {
                    Logger.Error("Could not process answer from remote peer.", e);
                });
            }
            else
            {
                Logger.Error("Received answer, but connection does not exist!");
            }
        }

        protected override async void OnRemoteClientSubscribe(SignallingPeer peer)
        {
            Logger.Debug($"{peer} subscribed!");

            // Offering side: if the instance already has a connection, the controller returns that
            // one, so the offer is made on the existing connection.
            var connection = await CreateConnectionAndWireOnLocalCandidate(peer);

            connection?.CreateOffer().Then(offer =>
            {
                return connection.SetLocalDescription(offer);
            }).Then(async (offer) =>
            {
                try
                {
                    await SendUserChannelMessage(peer.UserId, offer.ToJson(), "offer");
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not send offer " + ex.Message);
                }
            }).Fail(e =>
            {
                Logger.Error("Could not process remote client subscribe.", e);
            });
        }

        protected override void OnRemoteClientUnsubscribe(SignallingPeer peer)
        {
            Logger.Debug($"{peer} unsubscribed!");

            Logger.Verbose("Remove connection for instanceId: " + peer.InstanceId + " and clientId: " + peer.RemoteClientId);
            // Removes and closes by instance id; an unknown id does nothing.
            connectionController.RemoveAndCloseConnection(peer.InstanceId);
        }

        protected override void CloseAllOpenConnections()
        {
            // The user-id map is emptied before the controller closes its connections.
            connectionExternalIdToUserId.Clear();
            connectionController.CleanConnectionCollection();
        }

        private async Task<Connection> CreateConnectionAndWireOnLocalCandidate(SignallingPeer remoteClient)
        {
            var iceServers = await iceServerCache.GetCachedIceServers(false);

            Logger.Debug("Create connection for client " + remoteClient.UserId);
            // Returns the stored connection if the instance id is already known, or null when the
            // instance id is null or empty.
            var connection = connectionController.CreateConnection(remoteClient, iceServers.ToIcelink());

            if (connection == null)
                return null;

            // Recorded before the handler is attached so the first gathered candidate already
            // finds its user.
            connectionExternalIdToUserId[connection.ExternalId] = remoteClient.UserId;

            // Detaching first keeps a reused connection from getting the handler twice, which
            // would send each candidate twice.
            connection.OnLocalCandidate -= PeerConnectionOnLocalCandidate;
            connection.OnLocalCandidate += PeerConnectionOnLocalCandidate;
            return connection;
        }

        /// <summary>
        /// Sends candidates gathered locally to the remote user.
        /// </summary>
        private async void PeerConnectionOnLocalCandidate(Connection connection, Candidate candidate)
        {
            // Connections missing from the map, for example after CloseAllOpenConnections cleared
            // it, get a warning and their candidates are not sent.
            if (connectionExternalIdToUserId.TryGetValue(connection.ExternalId, out var userId))
            {
                await SendUserChannelMessage(userId, candidate.ToJson(), "candidate");
            }
            else
            {
                Logger.Warn($"PeerConnectionOnLocalCandidate no userId found for connection:{connection.ExternalId}");
            }
        }
    }
}
