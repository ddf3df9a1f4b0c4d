using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FM.IceLink;
using Newtonsoft.Json;
using RequesterClient.IceLink.Signalling;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using AecContext = SelmeVex.TeleService.RequesterClient.IceLink.AecContext;
using AppContext = Android.App.Application;
using ILogger = SelmeVex.TeleService.RequesterClient.Core.Logger.ILogger;
using Size = SelmeVex.TeleService.RequesterClient.Core.Common.Size;

namespace RequesterClient.IceLink
{
    /// <summary>
    /// The call media engine: one local media for the call and one IceLink connection per remote
    /// participant instance. Offers, answers and candidates travel over the hub through
    /// <see cref="IceLinkConferenceSignalling"/>, which asks this class for each new connection.
    /// Annotations go over a data channel of every connection.
    /// </summary>
    public class IceLinkConference : IConference
    {
        /// <summary>
        /// Label of the data channel that carries annotation data; both sides must use it.
        /// </summary>
        private const string DataChannelLabel = "annotations";

        /// <summary>
        /// Milliseconds between two refreshes of the tracked user's connection data.
        /// </summary>
        private const int ConnectionStatsInterval = 1000;

        private readonly IConferenceSignalling signalling;
        private readonly IceLinkConnectionController connectionController;
        private readonly IFeatureConfigService featureConfigService;
        private readonly IDeviceManager deviceManager;
        private readonly ILogger logger;
        private readonly ILogger baseLogger;
        private readonly AnnotationSyncHelper annotationSyncHelper;
        private readonly AudioOutputManager audioOutputManager = new AudioOutputManager();

        /// <summary>
        /// The connections of the current call, keyed by connection id.
        /// </summary>
        private readonly ConcurrentDictionary<string, PeerSession> peerSessions = new ConcurrentDictionary<string, PeerSession>();
        private readonly ConcurrentDictionary<Guid, IStreamMedia> remoteStreamMedias = new ConcurrentDictionary<Guid, IStreamMedia>();

        private LocalStreamMedia localStreamMedia;
        private AecContext aecContext;
        private DtlsCertificate certificate;
        private string conferenceChannel;
        private Tuple<Guid, IStreamMedia> remoteScreenMedia;
        private CustomDebugLogProvider logProvider;
        private Timer connectionStatsTimer;
        private Guid trackedUserId;
        private bool isAudioOutputActive;

        public IceLinkConference(IConferenceSignalling signalling, IceLinkConnectionController connectionController,
            IFeatureConfigService featureConfigService, IDeviceManager deviceManager, ILogger logger)
        {
            this.signalling = signalling;
            this.connectionController = connectionController;
            this.featureConfigService = featureConfigService;
            this.deviceManager = deviceManager;
            baseLogger = logger;
            this.logger = logger.Tag(nameof(IceLinkConference));
            annotationSyncHelper = new AnnotationSyncHelper(logger);

            // The signalling creates a connection for every peer that subscribes to the room or
            // sends an offer, and takes it from here.
            IceLinkConnectionController.CreateConnectionFunc = CreateConnection;
        }

        public bool HasConferenceActive => signalling.HasConferenceActive;

        /// <summary>
        /// Android has no screen share source, so this side never shares its screen.
        /// </summary>
        public bool ScreenSharingActive => ScreenMedia?.IsScreenShared == true;

        public ICameraMedia CameraMedia => localStreamMedia;

        /// <summary>
        /// The AR camera source of the local media; null outside a call.
        /// </summary>
        public IArMedia ArMedia => localStreamMedia?.VideoSource as IArMedia;

        public IStreamMedia LocalStreamMedia => localStreamMedia;

        public IAudioInputMedia AudioInputMedia => localStreamMedia;

        /// <summary>
        /// Exists outside a call as well, so the loudspeaker state can be read before joining.
        /// </summary>
        public IAudioOutputMedia AudioOutputMedia => audioOutputManager;

        public IScreenMedia ScreenMedia => null;

        public IReadOnlyDictionary<Guid, IStreamMedia> RemoteStreamMedias => remoteStreamMedias;

        public Tuple<Guid, IStreamMedia> RemoteScreenMedia => remoteScreenMedia;

        public ConnectionStats ConnectionStats { get; } = new ConnectionStats();

        public event EventHandler<RemotePeerDetails> RemotePeerConnected;
        public event EventHandler<RemotePeerDetails> RemotePeerDisconnected;
        public event EventHandler<IStreamMedia> LocalMediaCreated;
        public event EventHandler<DataChannelArgs> DataReceived;

        /// <summary>
        /// Creates the local media and starts the microphone before the room is joined, so every
        /// connection made for the peers in the room sends from the start. The camera is started
        /// later, when this user gets the view permission.
        /// </summary>
        public async Task JoinConference(string channel, Action<string> onConferenceNotification)
        {
            SetLogger();

            try
            {
                certificate = await DtlsCertificateFactory.GetCertificate();

                aecContext = featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.UseAec) ? new AecContext() : null;

                // The local media builds the camera preview, an Android view.
                await deviceManager.InvokeOnMainThreadAsync(() =>
                {
                    localStreamMedia = new LocalStreamMedia(AppContext.Context, false, false, aecContext);
                });
                await localStreamMedia.InitializeMedia();
                LocalMediaCreated?.Invoke(this, localStreamMedia);

                audioOutputManager.Init();
                isAudioOutputActive = true;

                annotationSyncHelper.DataReceived -= AnnotationDataReceived;
                annotationSyncHelper.DataReceived += AnnotationDataReceived;

                await localStreamMedia.StartAudioInput();

                conferenceChannel = channel;
                logger.Info($"Joining conference '{channel}'");

                // Only the content of a room message is passed on; the sender and tag are not
                // needed by the call handling.
                await signalling.Join(channel, message => onConferenceNotification?.Invoke(message.Content));
            }
            catch (Exception e)
            {
                // A failed join leaves the room by itself, so only the media is released here.
                logger.Error($"Failed to join conference '{channel}'", e);
                conferenceChannel = null;
                ReleaseSessions(TakeSessions());
                ReleaseMedia();
                throw;
            }
        }

        /// <summary>
        /// Leaves the room, which closes every connection, and releases the media. The peers of
        /// the call are not reported as disconnected; the call records stay bound.
        /// </summary>
        public async Task LeaveConference()
        {
            logger.Info($"Leaving conference '{conferenceChannel}'");

            // Taken out before the connections close, so their state changes find no session and
            // raise no events.
            var sessions = TakeSessions();

            try
            {
                await signalling.Leave(conferenceChannel);
            }
            finally
            {
                ReleaseSessions(sessions);
                conferenceChannel = null;
                ReleaseMedia();
            }
        }

        public Size GetLocalStreamSize()
        {
            return localStreamMedia?.LastKnownStreamSize ?? Size.Zero;
        }

        public Size GetRemoteStreamSize(Guid streamOwnerId)
        {
            return remoteStreamMedias.TryGetValue(streamOwnerId, out var streamMedia)
                ? streamMedia.LastKnownStreamSize
                : Size.Zero;
        }

        /// <summary>
        /// Zero, as there is no local screen share on Android.
        /// </summary>
        public Size GetScreenShareStreamSize()
        {
            return Size.Zero;
        }

        public void SendData(PointData data, Guid? receiverUserId = null)
        {
            annotationSyncHelper.SendData(data, receiverUserId);
        }

        public bool TrackConferenceDataOfUser(Guid profileId, string name)
        {
            StopTrackingConferenceData();

            if (FindSession(profileId) == null)
            {
                logger.Warn($"No connection to track for user {profileId}");
                return false;
            }

            trackedUserId = profileId;
            ConnectionStats.UserId = profileId;
            ConnectionStats.ClientName = name;
            UpdateConnectionStats();
            connectionStatsTimer = new Timer(UpdateConnectionStats, ConnectionStatsInterval, ConnectionStatsInterval);
            return true;
        }

        public void StopTrackingConferenceData()
        {
            connectionStatsTimer?.Dispose();
            connectionStatsTimer = null;
            trackedUserId = Guid.Empty;
            ConnectionStats.UserId = Guid.Empty;
        }

        /// <summary>
        /// Forwards the IceLink log into the app log: everything down to verbose with extended
        /// IceLink logs, otherwise warnings and errors only. Calling it again replaces the
        /// previous provider.
        /// </summary>
        public void SetLogger()
        {
            if (logProvider != null)
            {
                Log.RemoveProvider(logProvider);
            }

            var level = featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.ExtendedIceLinkLogs)
                ? FM.IceLink.LogLevel.Verbose
                : FM.IceLink.LogLevel.Warn;

            logProvider = new CustomDebugLogProvider(level, baseLogger);
            Log.RegisterProvider(logProvider);
        }

        public void Dispose()
        {
            StopTrackingConferenceData();

            if (logProvider != null)
            {
                Log.RemoveProvider(logProvider);
                logProvider = null;
            }

            if (HasConferenceActive)
            {
                LeaveConference().ContinueWith(t => logger.Error("Failed to leave the conference on dispose", t.Exception),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Called by the connection controller, under its lock, for a peer instance that has no
        /// connection yet. The remote media, streams and data channel belong to this connection
        /// only.
        /// </summary>
        private Connection CreateConnection(SignallingPeer peer, IceServer[] iceServers, IceLinkConnectionController controller)
        {
            if (!Guid.TryParse(peer.UserId, out var userId))
            {
                logger.Warn($"No user id bound for {peer}, no connection created");
                return null;
            }

            var remoteMedia = new RemoteStreamMedia(userId, AppContext.Context, false, false, aecContext);
            var audioStream = new AudioStream(localStreamMedia, remoteMedia);
            var videoStream = new VideoStream(localStreamMedia, remoteMedia);
            var dataChannel = new DataChannel(DataChannelLabel);

            var connection = new Connection(audioStream, videoStream, new DataStream(dataChannel))
            {
                IceServers = iceServers,
                LocalDtlsCertificate = certificate
            };

            remoteMedia.Activate(connection);

            peerSessions[connection.Id] = new PeerSession(peer, userId, connection, remoteMedia, videoStream, dataChannel);
            connection.OnStateChange += ConnectionStateChanged;

            logger.Debug($"Created connection {connection.Id} for user {userId}, instance {peer.InstanceId}");
            return connection;
        }

        /// <summary>
        /// Raised on IceLink threads; handled on the main thread so the peer events reach the call
        /// handling and the views there, one after the other.
        /// </summary>
        private void ConnectionStateChanged(Connection connection)
        {
            var state = connection.State;
            logger.Debug($"Connection {connection.Id} is {state}");

            if (state != FM.IceLink.ConnectionState.Connected && state != FM.IceLink.ConnectionState.Failed && state != FM.IceLink.ConnectionState.Closed)
            {
                return;
            }

            deviceManager.InvokeOnMainThread(() =>
            {
                if (!peerSessions.TryGetValue(connection.Id, out var session))
                {
                    return;
                }

                if (state == FM.IceLink.ConnectionState.Connected)
                {
                    PeerConnected(session);
                }
                else
                {
                    PeerDisconnected(session, state == FM.IceLink.ConnectionState.Failed);
                }
            });
        }

        private void PeerConnected(PeerSession session)
        {
            annotationSyncHelper.RegisterStream(session.UserId, session.VideoStream, session.DataChannel);

            var details = CreatePeerDetails(session, false);

            // A screen share client of a user is a connection of its own beside the user's camera
            // connection.
            if (details.IsScreenShareClient == true)
            {
                remoteScreenMedia = Tuple.Create<Guid, IStreamMedia>(session.UserId, session.RemoteMedia);
            }
            else
            {
                remoteStreamMedias[session.UserId] = session.RemoteMedia;
            }

            logger.Info($"Peer {session.UserId} connected (instance {session.Peer.InstanceId})");
            RemotePeerConnected?.Invoke(this, details);
        }

        /// <summary>
        /// Ends the session of a closed or failed connection. The peer may come back: the
        /// connection is removed from the controller, so its next subscribe or offer gets a new
        /// one.
        /// </summary>
        private void PeerDisconnected(PeerSession session, bool hasError)
        {
            if (!peerSessions.TryRemove(session.Connection.Id, out _))
            {
                return;
            }

            session.Connection.OnStateChange -= ConnectionStateChanged;
            connectionController.RemoveConnection(session.Connection);
            annotationSyncHelper.UnregisterStreamAndDataChannel(session.VideoStream, session.DataChannel);

            // Another instance of the same user may have replaced the entry meanwhile.
            ((ICollection<KeyValuePair<Guid, IStreamMedia>>) remoteStreamMedias).Remove(
                new KeyValuePair<Guid, IStreamMedia>(session.UserId, session.RemoteMedia));

            if (remoteScreenMedia != null && remoteScreenMedia.Item2 == session.RemoteMedia)
            {
                remoteScreenMedia = null;
            }

            if (session.UserId == trackedUserId && FindSession(trackedUserId) == null)
            {
                StopTrackingConferenceData();
            }

            logger.Info($"Peer {session.UserId} disconnected (instance {session.Peer.InstanceId}), error: {hasError}");
            RemotePeerDisconnected?.Invoke(this, CreatePeerDetails(session, hasError));

            session.RemoteMedia.Dispose();
        }

        /// <summary>
        /// The peer's flags come from the records it bound on the hub; values are JSON encoded. A
        /// missing protocol version counts as this client's own.
        /// </summary>
        private static RemotePeerDetails CreatePeerDetails(PeerSession session, bool hasError)
        {
            var peer = session.Peer;
            return new RemotePeerDetails(
                session.UserId,
                session.RemoteMedia,
                ReadRecord<int>(peer, Constants.RecordKeyCallProtocolVersion) ?? CallProtocolVersion.Current,
                ReadRecord<bool>(peer, Constants.RecordKeyModerator),
                ReadRecord<bool>(peer, Constants.RecordKeyScreenShareClient),
                ReadRecord<bool>(peer, Constants.RecordKeyIsGlass),
                hasError);
        }

        private static T? ReadRecord<T>(SignallingPeer peer, string key) where T : struct
        {
            if (peer.BoundRecords == null || !peer.BoundRecords.TryGetValue(key, out var value))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T?>(value);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private void AnnotationDataReceived(object sender, DataChannelArgs args)
        {
            DataReceived?.Invoke(this, args);
        }

        /// <summary>
        /// The session whose stream is the user's remote stream, that is its connected camera
        /// connection; null if there is none.
        /// </summary>
        private PeerSession FindSession(Guid userId)
        {
            remoteStreamMedias.TryGetValue(userId, out var streamMedia);
            return peerSessions.Values.FirstOrDefault(s => s.UserId == userId && s.RemoteMedia == streamMedia);
        }

        /// <summary>
        /// Fills the stats with what the connection of the tracked user tells.
        /// </summary>
        private void UpdateConnectionStats()
        {
            var session = FindSession(trackedUserId);
            if (session == null)
            {
                return;
            }

            var connection = session.Connection;
            ConnectionStats.ConnectionInfo = $"{connection.State}, {connection.IceServers?.Length ?? 0} ICE server(s), instance {session.Peer.InstanceId}";
            ConnectionStats.ActiveVideoDecoder = session.RemoteMedia.ActiveVideoDecoder?.GetType().Name;
            ConnectionStats.ActiveVideoEncoder = localStreamMedia?.ActiveVideoConverter?.GetType().Name;
        }

        private List<PeerSession> TakeSessions()
        {
            var sessions = peerSessions.Values.ToList();
            peerSessions.Clear();
            return sessions;
        }

        /// <summary>
        /// For sessions whose connections are closed by the signalling when it leaves the room.
        /// </summary>
        private void ReleaseSessions(IEnumerable<PeerSession> sessions)
        {
            foreach (var session in sessions)
            {
                session.Connection.OnStateChange -= ConnectionStateChanged;
                session.RemoteMedia.Dispose();
            }
        }

        /// <summary>
        /// Releases what JoinConference created; after a failed join only part of it may exist.
        /// </summary>
        private void ReleaseMedia()
        {
            StopTrackingConferenceData();

            remoteStreamMedias.Clear();
            remoteScreenMedia = null;

            annotationSyncHelper.DataReceived -= AnnotationDataReceived;
            annotationSyncHelper.Reset();

            localStreamMedia?.Dispose();
            localStreamMedia = null;

            if (isAudioOutputActive)
            {
                audioOutputManager.Dispose();
                isAudioOutputActive = false;
            }

            aecContext = null;
        }

        /// <summary>
        /// One remote participant instance: its connection with the media and data channel made
        /// for it.
        /// </summary>
        private class PeerSession
        {
            public PeerSession(SignallingPeer peer, Guid userId, Connection connection, RemoteStreamMedia remoteMedia, VideoStream videoStream, DataChannel dataChannel)
            {
                Peer = peer;
                UserId = userId;
                Connection = connection;
                RemoteMedia = remoteMedia;
                VideoStream = videoStream;
                DataChannel = dataChannel;
            }

            public SignallingPeer Peer { get; }
            public Guid UserId { get; }
            public Connection Connection { get; }
            public RemoteStreamMedia RemoteMedia { get; }
            public VideoStream VideoStream { get; }
            public DataChannel DataChannel { get; }
        }
    }
}
