using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    /// <summary>
    /// A call session with its local and remote media, data channel and stats; dispose it when
    /// done.
    /// </summary>
    public interface IConference : IDisposable
    {
        bool HasConferenceActive { get; }

        bool ScreenSharingActive { get; }

        ICameraMedia CameraMedia { get; }
        IArMedia ArMedia { get; }
        IStreamMedia LocalStreamMedia { get; }

        IAudioInputMedia AudioInputMedia { get; }
        IAudioOutputMedia AudioOutputMedia { get; }

        IScreenMedia ScreenMedia { get; }

        /// <summary>
        /// Remote streams keyed by the user id.
        /// </summary>
        IReadOnlyDictionary<Guid, IStreamMedia> RemoteStreamMedias { get; }

        /// <summary>
        /// Owner id and stream of the remote screen share.
        /// </summary>
        Tuple<Guid, IStreamMedia> RemoteScreenMedia { get; }

        ConnectionStats ConnectionStats { get; }

        /// <summary>
        /// onConferenceNotification receives text notifications during the call.
        /// </summary>
        Task JoinConference(string channel, Action<string> onConferenceNotification);

        Task LeaveConference();

        Size GetLocalStreamSize();

        /// <summary>
        /// Size of the remote stream of that user.
        /// </summary>
        Size GetRemoteStreamSize(Guid streamOwnerId);

        Size GetScreenShareStreamSize();

        /// <summary>
        /// With receiverUserId null the data is not addressed to one user.
        /// </summary>
        void SendData(PointData data, Guid? receiverUserId = null);

        /// <summary>
        /// Sets TrackConferenceDataOfUser with values of a specific profileUser
        /// </summary>
        /// <param name="profileId">Profile id of the specific user</param>
        /// <param name="name">Name of the specific user</param>
        /// <returns>True if the specific profileUser could be tracked</returns>
        bool TrackConferenceDataOfUser(Guid profileId, string name);

        /// <summary>
        /// Sets TrackConferenceDataOfUser to zero
        /// </summary>
        void StopTrackingConferenceData();

        /// <summary>
        /// Sets up logging for the conference.
        /// </summary>
        void SetLogger();

        event EventHandler<RemotePeerDetails> RemotePeerConnected;
        event EventHandler<RemotePeerDetails> RemotePeerDisconnected;
        event EventHandler<IStreamMedia> LocalMediaCreated;
        /// <summary>
        /// Raised when data arrives over the data channel.
        /// </summary>
        event EventHandler<DataChannelArgs> DataReceived;
    }
}
