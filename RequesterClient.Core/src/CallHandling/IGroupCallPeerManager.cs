using System;

using System.Collections.Generic;

using System.Threading;

using System.Threading.Tasks;

using SelmeVex.TeleService.RequesterClient.Core.Media;

using SelmeVex.TeleService.RequesterClient.Core.Model;

using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

using SelmeVex.TeleService.RequesterClient.Core.Notifications;

using SelmeVex.TeleService.RequesterClient.Core.Utils;



namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    /// <summary>
    /// Contract for the group call peer tracking. Peers includes the local user, while RemotePeers
    /// excludes it.
    /// </summary>
    public interface IGroupCallPeerManager

    {

        /// <summary>

        /// Collection of all remote peers.

        /// </summary>

        IEnumerable<RemotePeer> RemotePeers { get; }



        /// <summary>

        /// Collection of all peers, including the local user.

        /// </summary>

        SafeReadOnlyObservableCollection<RemotePeer> Peers { get; }



        /// <summary>

        /// All user profiles that have been in the call.

        /// </summary>

        IEnumerable<ProfileModel> PeerHistory { get; }



        /// <summary>

        /// Get moderator if there is one, Guid.Empty if there is no peer with the moderator status

        /// </summary>

        Guid Moderator { get; }



        /// <summary>

        /// Check if the local user is the moderator.

        /// </summary>

        bool IsModerator { get; }



        /// <summary>

        /// Get the id of the incident.

        /// </summary>

        long IncidentId { get; }



        /// <summary>

        /// Event if user has been successfully promoted to moderator

        /// </summary>

        event EventHandler<Guid> ModeratorAssigned;



        /// <summary>

        /// Event if all peers - except the local user - have left the call.

        /// </summary>

        event EventHandler RemotePeersLeft;



        /// <summary>

        /// Current call protocol version. This is the lowest common version.

        /// </summary>

        int CallVersion { get; }



        /// <summary>
        /// Raised only when the lowest common version changes. The event carries both the old and
        /// the new version.
        /// </summary>
        event EventHandler<CallVersionChangedEventArgs> CallVersionChanged;



        /// <summary>

        /// Initializes the call with an incident.

        /// </summary>

        /// <param name="incident">The incident associated with the call. This is used to determine call color.</param>

        Task Initialize(Incident incident);



        /// <summary>

        /// Reset all information on the remote peer state.

        /// </summary>

        void Reset();



        /// <summary>

        /// Update a peer or create a new peer using the peers details.

        /// </summary>

        /// <param name="peerDetails">Details used to update a remote peer.</param>

        /// <param name="remotePeerState">State of the user's peer.</param>

        /// <param name="cancellationToken">Cancellation token.</param>

        Task UpdatePeer(RemotePeerDetails peerDetails, RemotePeerState remotePeerState, CancellationToken cancellationToken = default(CancellationToken));



        /// <summary>

        /// Update current moderator, by assigning a new moderator from a notification.

        /// </summary>

        /// <param name="notification">Notification containing the new moderator user id.</param>

        void HandleModeratorAssignedNotification(RemoteNotification notification);



        /// <summary>

        /// Update the call incident, if the incident is currently being used.

        /// </summary>

        void UpdateIncident(Incident updatedIncident);

    }

}
