/*
 * Tracks the participants of a group call for one incident. Initialize adds the local user as the
 * first peer; later peers are created or updated by UpdatePeer, which fetches missing profiles
 * through the data manager. A peer reported as disconnected gets a timer, and when it fires
 * OnPeerTimeout removes that peer and raises RemotePeersLeft if only the local user is left. After
 * each update the moderator flag and the lowest shared call protocol version are recomputed and
 * announced through ModeratorAssigned and CallVersionChanged. Initialize must run before
 * UpdatePeer can add peers, because a new peer takes its color from the incident.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;

using SelmeVex.TeleService.RequesterClient.Core.Logger;

using SelmeVex.TeleService.RequesterClient.Core.Manager;

using SelmeVex.TeleService.RequesterClient.Core.Media;

using SelmeVex.TeleService.RequesterClient.Core.Model;

using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

using SelmeVex.TeleService.RequesterClient.Core.Notifications;

using SelmeVex.TeleService.RequesterClient.Core.Utils;



namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    public class GroupCallPeerManager : IGroupCallPeerManager

    {

        private readonly ILogger logger;

        private readonly IAccountManager accountManager;

        private readonly IDataManager dataManager;

        /// <summary>
        /// Set by Initialize, replaced by UpdateIncident only when the ids match, and cleared by
        /// Reset; CreateAndAddPeer reads it for each new peer's color.
        /// </summary>
        private Incident incident;



        public SafeReadOnlyObservableCollection<RemotePeer> Peers { get; }



        /// <summary>
        /// Assumes the local user is the first entry, which holds because Initialize clears the
        /// list before adding that user.
        /// </summary>
        public IEnumerable<RemotePeer> RemotePeers => callPeers.Skip(1);



        /// <summary>
        /// Holds every profile added since the last Initialize or Reset, keyed by user id, so peers
        /// that left stay listed and a rejoining peer appears once.
        /// </summary>
        public IEnumerable<ProfileModel> PeerHistory => peerHistory.Values;



        /// <summary>
        /// Gives -1 while no incident is set.
        /// </summary>
        public long IncidentId => incident?.Id ?? -1;



        public event EventHandler<Guid> ModeratorAssigned;

        public event EventHandler RemotePeersLeft;



        /// <summary>
        /// Handed to TryStartTimer when a peer disconnects; any later Unknown, Invited, Connected
        /// or Connecting report stops that timer before OnPeerTimeout can remove the peer.
        /// </summary>
        public int DisconnectTimeoutDuration { get; set; } = 60000;



        /// <summary>
        /// The lowest CallVersion among all peers, recomputed by UpdateCallVersion.
        /// </summary>
        public int CallVersion { get; private set; }

        public event EventHandler<CallVersionChangedEventArgs> CallVersionChanged;



        /// <summary>
        /// Gives Guid.Empty when no peer has the moderator flag.
        /// </summary>
        public Guid Moderator => callPeers.FirstOrDefault((p) => p.IsModerator)?.Profile.Id ?? Guid.Empty;



        /// <summary>
        /// Reads the first entry, which is the local user.
        /// </summary>
        public bool IsModerator => callPeers.FirstOrDefault()?.IsModerator ?? false;



        private readonly Dictionary<Guid, ProfileModel> peerHistory = new Dictionary<Guid, ProfileModel>();

        private readonly SafeObservableCollection<RemotePeer> callPeers = new SafeObservableCollection<RemotePeer>();

        /// <summary>
        /// Guards the remove-and-check in OnPeerTimeout, which runs as a peer timer callback.
        /// </summary>
        private readonly object callPeersLock = new object();



        public GroupCallPeerManager(ILogger logger, IAccountManager accountManager, IDataManager dataManager)

        {

            this.logger = logger;

            this.accountManager = accountManager;

            this.dataManager = dataManager;

            // Exposes callPeers to callers through the read-only collection type.
            Peers = new SafeReadOnlyObservableCollection<RemotePeer>(callPeers);

        }



        /// <summary>
        /// CallVersion is left unchanged here; only Initialize sets it back.
        /// </summary>
        public void Reset()

        {

            incident = null;

            callPeers.Clear();

            peerHistory.Clear();

        }



        /// <summary>
        /// Order matters: the incident is stored first because adding the local user needs its
        /// colors, and the peer list is cleared before that user is added so it becomes entry zero.
        /// </summary>
        public async Task Initialize(Incident callIncident)

        {

            incident = callIncident;

            var accountId = await accountManager.GetUserId();

            callPeers.Clear();

            

            // Peers created here start at CallProtocolVersion.Current, so the recomputation in
            // UpdatePeer raises CallVersionChanged only if the local peer's details report another
            // version.
            CallVersion = CallProtocolVersion.Current;



            // add current user as initial peer

            await UpdatePeer(

                new RemotePeerDetails(accountId),

                RemotePeerState.Connected);



            // Cleared after the local user was added, which leaves that user's profile out of
            // PeerHistory.
            peerHistory.Clear();

        }



        /// <summary>

        /// Update incident if it is the same as the currently used incident.

        /// Ignores the request otherwise.

        /// </summary>

        /// <param name="updatedIncident">Updated incident</param>

        public void UpdateIncident(Incident updatedIncident)

        {

            // Before Initialize, or after Reset, updates are dropped silently.
            if (incident == null || updatedIncident == null)

            {

                return;

            }



            // A different incident is rejected with an exception, not ignored.
            if (incident.Id != updatedIncident.Id)

            {

                throw new ArgumentException("Failed to update an incident. Incident id mismatch.");

            }



            incident = updatedIncident;

        }



        /// <summary>
        /// Ignores null and other notification types; otherwise it promotes the peer whose profile
        /// id matches UserId, and if no such peer is in the call, UpdateModerator receives null and
        /// nothing changes.
        /// </summary>
        public void HandleModeratorAssignedNotification(RemoteNotification notification)

        {

            if (notification == null)

            {

                return;

            }



            if (notification.Type != global::TeleService.Shared.Notifications.NotificationType.CallModeratorChanged)

            {

                logger.Warn($"Unable to handle notification of type {notification.Type}");

                return;

            }



            logger.Info($"Received notification {notification}");



            var peerToPromote = callPeers.FirstOrDefault((p) => p.Profile.Id == notification.UserId);

            UpdateModerator(peerToPromote, true);

        }



        /// <summary>
        /// Finds the peer by profile id and applies the state. Missing peers are created only for
        /// the states that mean presence. Afterwards it merges the optional flags from the details
        /// and recomputes moderator and version.
        /// </summary>
        public async Task UpdatePeer(RemotePeerDetails peerDetails, RemotePeerState remotePeerState, CancellationToken cancellationToken = default(CancellationToken))

        {

            var remotePeer = callPeers.FirstOrDefault((p) => p.Profile.Id == peerDetails.PeerUserId);



            switch (remotePeerState)

            {

                case RemotePeerState.Unknown:

                case RemotePeerState.Invited:

                case RemotePeerState.Connected:

                    // Creates a missing peer through the data manager; that throws if the profile
                    // is not found, so nothing below runs.
                    remotePeer = remotePeer ?? await this.CreateAndAddPeer(peerDetails.PeerUserId, remotePeerState, cancellationToken);

                    remotePeer.State = remotePeerState;

                    remotePeer.TryStopTimer();

                    break;

                case RemotePeerState.Connecting:

                    remotePeer = remotePeer ?? await this.CreateAndAddPeer(peerDetails.PeerUserId, remotePeerState, cancellationToken);



                    // The connecting state can overwrite any state, but the connected state

                    remotePeer.State = remotePeer.State != RemotePeerState.Connected

                        ? remotePeerState

                        : remotePeer.State;



                    // Stopping the timer means a disconnected peer that reports Connecting is no
                    // longer removed on timeout.
                    remotePeer.TryStopTimer();



                    break;



                case RemotePeerState.Disconnected:

                    // A disconnect for an unknown peer creates nothing, and the method returns at
                    // the null check below.
                    if (remotePeer != null)

                    {

                        remotePeer.State = remotePeerState;

                        // The message is logged only when TryStartTimer returns true.
                        if (remotePeer.TryStartTimer(OnPeerTimeout, DisconnectTimeoutDuration))

                        {

                            logger.Info($"Peer with id '{remotePeer.Profile.Id}' '{remotePeer.Profile.Name}' was disconnected. Starting reconnect timeout timer.");

                        }

                    }



                    break;

                case RemotePeerState.Declined:

                case RemotePeerState.Left:

                    // The removed peer stays in remotePeer, so the flag updates below still apply
                    // to it, and the version is recomputed without it.
                    if (remotePeer != null)

                    {

                        remotePeer.State = remotePeerState;

                        remotePeer.TryStopTimer();

                        callPeers.Remove(remotePeer);

                    }



                    break;

            }



            // Only Disconnected, Declined or Left for an unknown peer get here with null.
            if (remotePeer == null)

            {

                return;

            }



            // A null in the details keeps the peer's previous value.
            remotePeer.IsGlass = peerDetails.IsGlass ?? remotePeer.IsGlass;

            remotePeer.CallVersion = peerDetails.CallProtocolVersion ?? remotePeer.CallVersion;



            this.UpdateModerator(remotePeer, peerDetails.IsModerator);



            // Example: peers at versions 3, 3 and 2 give 2; when the version 2 peer leaves, the
            // minimum becomes 3 and CallVersionChanged reports 2 to 3.
            this.UpdateCallVersion();

        }



        /// <summary>
        /// Expects at least one peer, since Min throws on an empty sequence.
        /// </summary>
        private void UpdateCallVersion()

        {

            var currentVersion = CallVersion;



            CallVersion = Peers.Min((p) => p.CallVersion);



            if (currentVersion == CallVersion)

            {

                return;

            }



            logger.Info($"Call version updated to : {CallVersion}");

            CallVersionChanged?.Invoke(this, new CallVersionChangedEventArgs(currentVersion, CallVersion));

        }



        /// <summary>
        /// A null flag means no change. True moves the flag from the current moderator to this peer
        /// and raises ModeratorAssigned, which keeps one flagged peer on this path. False only
        /// clears the peer's flag and raises nothing.
        /// </summary>
        private void UpdateModerator(RemotePeer peer, bool? isModerator)

        {

            if (peer == null || isModerator == null)

            {

                return;

            }



            if (isModerator == true)

            {

                var moderator = callPeers.FirstOrDefault((p) => p.IsModerator);

                if (moderator == peer)

                {

                    // No need that peer is already moderator

                    return;

                }



                if (moderator != null)

                {

                    // Update the moderator from assigned to withdrawn

                    moderator.IsModerator = false;

                }



                // Update the peer from withdrawn/new to assigned

                peer.IsModerator = true;

                ModeratorAssigned?.Invoke(this, Moderator);

            }

            else

            {

                peer.IsModerator = false;

            }

        }



        /// <summary>
        /// Fetches the profile without forcing a refresh, then adds the peer and records it in
        /// peerHistory, overwriting the entry of a peer that rejoins. CallVersion starts at Current
        /// until UpdatePeer applies a version from the details.
        /// </summary>
        private async Task<RemotePeer> CreateAndAddPeer(Guid peerUserId, RemotePeerState remotePeerState, CancellationToken cancellationToken)

        {

            var participant = await this.dataManager.GetParticipant(peerUserId, forceUpdate: false, cancellationToken: cancellationToken);



            // Checked after the await, so a canceled update adds no peer.
            cancellationToken.ThrowIfCancellationRequested();



            if (participant == null)

            {

                throw new Exception($"Peer with id '{peerUserId}' not found. Unable to update peer state to '{remotePeerState}'");

            }



            var newPeer = new RemotePeer(incident.GetParticipantColor(peerUserId))

            {

                Profile = participant,

                State = remotePeerState,

                CallVersion = CallProtocolVersion.Current

            };



            this.logger.Debug($"Added peer {newPeer.Profile.Name} with ID {newPeer.Profile.Id} to the call peers");

            this.callPeers.Add(newPeer);



            this.peerHistory[peerUserId] = participant;



            return newPeer;

        }



        /// <summary>
        /// Runs when a disconnected peer's timer expires.
        /// </summary>
        private void OnPeerTimeout(RemotePeer peer)

        {

            logger.Info($"Peer timed out '{peer.Profile.Id}' '{peer.Profile.Name}', removing from list");

            peer.TryStopTimer();



            lock (this.callPeersLock)

            {

                // Just to make sure we don't execute if already removed

                if (!this.callPeers.Remove(peer) || this.RemotePeers.Any())

                {

                    // Returns when the peer was already removed, for example by Left, or when
                    // other remote peers remain; in both cases the version is not recomputed here.
                    // Example: with the local user, A and B, A timing out while B stays removes A
                    // and raises nothing.
                    return;

                }



                // No-one active left Except yourself. We can end the conference call.

                RemotePeersLeft?.Invoke(this, EventArgs.Empty);

                this.UpdateCallVersion();

            }

        }

    }

}
