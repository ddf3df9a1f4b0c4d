using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    /// <summary>
    /// Information about a peer refence implementation.
    /// </summary>
    public class RemotePeerDetails
    {
        /// <summary>
        /// Gets the call protocol version of the peer.
        /// </summary>
        /// <value>The call protocol version.</value>
        public int? CallProtocolVersion { get; }
        /// <summary>
        /// Gets the peer user identifier.
        /// </summary>
        /// <value>The peer user identifier.</value>
        public Guid PeerUserId { get; }
        /// <summary>
        /// Gets the stream media created for the peer.
        /// </summary>
        /// <value>The stream media.</value>
        public IStreamMedia StreamMedia { get; }
        /// <summary>
        /// Gets a value indicating whether the peer closed the call with an error.
        /// </summary>
        /// <value><c>true</c> if closed the call with an error; otherwise, <c>false</c>.</value>
        public bool ClosedWithError { get; }
        /// <summary>
        /// Gets a value indicating whether the peer is a moderator.
        /// </summary>
        /// <value><c>true</c> if the peer is moderator; otherwise, <c>false</c>.</value>
        public bool? IsModerator { get; }
        /// <summary>
        /// Gets a value indicating whether the peer is a webclient screens hare client.
        /// </summary>
        /// <value><c>true</c> if is screen share client; otherwise, <c>false</c>.</value>
        public bool? IsScreenShareClient { get; }
        /// <summary>
        /// Gets a value indicating whether the peer is a glass device.
        /// </summary>
        /// <value><c>true</c> if is glass device; otherwise, <c>false</c>.</value>
        public bool? IsGlass { get; }

        /// <summary>
        /// Only the ID is set; the version and flags stay null, and StreamMedia stays null.
        /// </summary>
        public RemotePeerDetails(Guid peerUserId)
        {
            PeerUserId = peerUserId;
        }

        /// <summary>
        /// A null flag means the peer did not report it, which is different from false. hasError
        /// sets ClosedWithError.
        /// </summary>
        public RemotePeerDetails(Guid peerUserId, IStreamMedia streamMedia, int callProtocolVersion, bool? isModerator = null, bool? isScreenShareClient = null, bool? isGlass = null, bool hasError = false)
        {
			CallProtocolVersion = callProtocolVersion;
			PeerUserId = peerUserId;
            StreamMedia = streamMedia;
            ClosedWithError = hasError;
            IsModerator = isModerator;
            IsScreenShareClient = isScreenShareClient;
            IsGlass = isGlass;
        }
    }
}
