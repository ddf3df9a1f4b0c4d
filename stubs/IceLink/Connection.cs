// Stand-in for FM.IceLink's Connection, SessionDescription and Candidate: the offerer listens on a loopback TCP port named in its offer, the answerer connects to it, and the link carries the data channels.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace FM.IceLink
{
    public enum ConnectionState
    {
        New,
        Initializing,
        Connecting,
        Connected,
        Failing,
        Failed,
        Closing,
        Closed
    }

    public enum SessionDescriptionType
    {
        Offer,
        Answer
    }

    /// <summary>
    /// An offer or answer: SDP-like text, carried as JSON {"type":"offer"|"answer","sdp":"..."}.
    /// </summary>
    public class SessionDescription
    {
        public SessionDescription(SessionDescriptionType type, string sdp)
        {
            Type = type;
            Sdp = sdp;
        }

        public SessionDescriptionType Type { get; }

        public string Sdp { get; }

        public string ToJson()
        {
            return JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["type"] = Type == SessionDescriptionType.Offer ? "offer" : "answer",
                ["sdp"] = Sdp
            });
        }

        public static SessionDescription FromJson(string json)
        {
            using (var document = JsonDocument.Parse(json))
            {
                var root = document.RootElement;
                var type = root.GetProperty("type").GetString() == "offer" ? SessionDescriptionType.Offer : SessionDescriptionType.Answer;
                return new SessionDescription(type, root.GetProperty("sdp").GetString());
            }
        }
    }

    /// <summary>
    /// An ICE candidate line, carried as JSON {"candidate":"candidate:...","sdpMLineIndex":0}.
    /// </summary>
    public class Candidate
    {
        public Candidate(string sdp, int sdpMediaIndex)
        {
            Sdp = sdp;
            SdpMediaIndex = sdpMediaIndex;
        }

        public string Sdp { get; }

        public int SdpMediaIndex { get; }

        public string ToJson()
        {
            return JsonSerializer.Serialize(new Dictionary<string, object> { ["candidate"] = Sdp, ["sdpMLineIndex"] = SdpMediaIndex });
        }

        public static Candidate FromJson(string json)
        {
            using (var document = JsonDocument.Parse(json))
            {
                var root = document.RootElement;
                var index = root.TryGetProperty("sdpMLineIndex", out var indexElement) ? indexElement.GetInt32() : 0;
                return new Candidate(root.GetProperty("candidate").GetString(), index);
            }
        }
    }

    /// <summary>
    /// A peer connection. States: New, Initializing (offer created or offer applied), Connecting (both
    /// sides known), Connected (TCP link up and both descriptions set); Failing/Failed on errors, a lost
    /// link or no link within Timeout; Closing/Closed on Close() here or on the peer.
    /// </summary>
    public class Connection
    {
        internal const byte FrameHello = 1;
        internal const byte FrameText = 2;
        internal const byte FrameBinary = 3;
        internal const byte FrameBye = 4;
        internal const byte FrameVideo = 5;
        private const string Tag = "FM.IceLink.Connection";

        private readonly object stateLock = new object();
        private readonly object raiseLock = new object();
        private readonly object sendLock = new object();
        private bool isOfferer;
        private string token;
        private int localPort = 9;
        private TcpListener listener;
        private TcpClient client;
        private Stream stream;
        private Timer connectTimer;
        private Timer videoTimer;
        private VideoBuffer placeholder;
        private int videoSequenceNumber;

        public Connection(AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
        {
            Id = Guid.NewGuid().ToString("N");
            ExternalId = Id;
            AudioStream = audioStream;
            VideoStream = videoStream;
            DataStream = dataStream;
            foreach (var channel in DataChannels)
            {
                channel.Connection = this;
            }
        }

        public string Id { get; }

        /// <summary>
        /// The application's own key for this connection; defaults to Id.
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Only stored in this stub, which gathers no reflexive or relay candidates; FM.IceLink
        /// uses these STUN and TURN servers while gathering ICE candidates.
        /// </summary>
        public IceServer[] IceServers { get; set; }

        /// <summary>
        /// Its fingerprint is announced in the descriptions when set.
        /// </summary>
        public DtlsCertificate LocalDtlsCertificate { get; set; }

        /// <summary>
        /// Milliseconds from Connecting to Connected before the connection fails.
        /// </summary>
        public int Timeout { get; set; } = 30000;

        public AudioStream AudioStream { get; }

        public VideoStream VideoStream { get; }

        public DataStream DataStream { get; }

        public ConnectionState State { get; private set; }

        /// <summary>
        /// Why the connection failed.
        /// </summary>
        public Exception Error { get; private set; }

        public SessionDescription LocalDescription { get; private set; }

        public SessionDescription RemoteDescription { get; private set; }

        public event Action1<Connection> OnStateChange;

        public event Action2<Connection, Candidate> OnLocalCandidate;

        private IEnumerable<DataChannel> DataChannels => DataStream?.Channels ?? Enumerable.Empty<DataChannel>();

        public Future<SessionDescription> CreateOffer()
        {
            try
            {
                lock (stateLock)
                {
                    if (State > ConnectionState.Initializing || RemoteDescription != null)
                    {
                        throw new InvalidOperationException($"Cannot create an offer in state {State}.");
                    }
                    if (listener == null)
                    {
                        isOfferer = true;
                        token = NewToken();
                        listener = new TcpListener(IPAddress.Loopback, 0);
                        listener.Start();
                        localPort = ((IPEndPoint) listener.LocalEndpoint).Port;
                        StartThread(() => AcceptLoop(listener), "accept");
                    }
                }
                Advance(ConnectionState.Initializing);
                return Promise<SessionDescription>.ResolveNow(new SessionDescription(SessionDescriptionType.Offer, BuildSdp()));
            }
            catch (Exception e)
            {
                return Promise<SessionDescription>.RejectNow(e);
            }
        }

        public Future<SessionDescription> CreateAnswer()
        {
            if (isOfferer || RemoteDescription == null)
            {
                return Promise<SessionDescription>.RejectNow(new InvalidOperationException("An answer needs a remote offer."));
            }
            return Promise<SessionDescription>.ResolveNow(new SessionDescription(SessionDescriptionType.Answer, BuildSdp()));
        }

        public Future<SessionDescription> SetLocalDescription(SessionDescription localDescription)
        {
            if (State > ConnectionState.Connected)
            {
                return Promise<SessionDescription>.RejectNow(new InvalidOperationException($"Connection is {State}."));
            }
            LocalDescription = localDescription;
            var candidate = new Candidate($"candidate:1 1 tcp 2130706431 127.0.0.1 {localPort} typ host tcptype {(isOfferer ? "passive" : "active")}", 0);
            ManagedThread.Dispatch(() => OnLocalCandidate?.Invoke(this, candidate));
            CheckConnected();
            return Promise<SessionDescription>.ResolveNow(localDescription);
        }

        public Future<SessionDescription> SetRemoteDescription(SessionDescription remoteDescription)
        {
            try
            {
                if (State > ConnectionState.Connected)
                {
                    throw new InvalidOperationException($"Connection is {State}.");
                }
                var lines = remoteDescription.Sdp.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                var remoteToken = lines.FirstOrDefault(l => l.StartsWith("a=x-token:"))?.Substring("a=x-token:".Length);
                if (remoteDescription.Type == SessionDescriptionType.Offer)
                {
                    if (isOfferer)
                    {
                        throw new InvalidOperationException("Both sides made an offer.");
                    }
                    var passive = lines.FirstOrDefault(l => l.StartsWith("a=candidate:") && l.EndsWith("tcptype passive"))
                                  ?? throw new FormatException("The offer names no endpoint.");
                    var port = int.Parse(passive.Split(' ')[5]);
                    token = remoteToken ?? throw new FormatException("The offer has no token.");
                    RemoteDescription = remoteDescription;
                    ApplyRemoteDirections(lines);
                    Advance(ConnectionState.Connecting);
                    StartThread(() => Dial(port), "dial");
                }
                else
                {
                    if (!isOfferer || remoteToken != token)
                    {
                        throw new InvalidOperationException("The answer does not belong to this connection's offer.");
                    }
                    RemoteDescription = remoteDescription;
                    ApplyRemoteDirections(lines);
                    Advance(ConnectionState.Connecting);
                    CheckConnected();
                }
                return Promise<SessionDescription>.ResolveNow(remoteDescription);
            }
            catch (Exception e)
            {
                return Promise<SessionDescription>.RejectNow(e);
            }
        }

        /// <summary>
        /// Accepts well-formed candidates; the link itself uses the endpoint named in the offer.
        /// </summary>
        public Future<Candidate> AddRemoteCandidate(Candidate candidate)
        {
            // FM.IceLink runs ICE connectivity checks on the candidates it is given; this stub
            // neither stores nor dials them.
            if (candidate?.Sdp == null || !candidate.Sdp.StartsWith("candidate:"))
            {
                return Promise<Candidate>.RejectNow(new FormatException("Not a candidate."));
            }
            return Promise<Candidate>.ResolveNow(candidate);
        }

        public void Close()
        {
            End(ConnectionState.Closing, ConnectionState.Closed, true, null);
        }

        internal void Send(byte kind, string label, byte[] payload)
        {
            var labelBytes = Encoding.UTF8.GetBytes(label ?? "");
            var frame = new byte[1 + 2 + labelBytes.Length + 4 + payload.Length];
            frame[0] = kind;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(1), (ushort) labelBytes.Length);
            labelBytes.CopyTo(frame, 3);
            BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(3 + labelBytes.Length), payload.Length);
            payload.CopyTo(frame, 7 + labelBytes.Length);
            lock (sendLock)
            {
                var current = stream ?? throw new InvalidOperationException("The connection has no link.");
                current.Write(frame, 0, frame.Length);
                current.Flush();
            }
        }

        private string BuildSdp()
        {
            var sdp = new StringBuilder();
            sdp.Append("v=0\r\n");
            sdp.Append($"o=- {Id} 0 IN IP4 127.0.0.1\r\n");
            sdp.Append("s=FM.IceLink stand-in\r\n");
            sdp.Append("t=0 0\r\n");
            sdp.Append($"a=x-token:{token}\r\n");
            if (LocalDtlsCertificate != null)
            {
                // Only the fingerprint is announced; this stub runs no DTLS handshake on its TCP
                // link, whereas FM.IceLink secures the connection with DTLS using this
                // certificate.
                sdp.Append($"a=fingerprint:sha-256 {LocalDtlsCertificate.Fingerprint}\r\n");
            }
            if (AudioStream != null)
            {
                // No codec is negotiated on these media lines, unlike FM.IceLink, whose
                // descriptions list the RTP codecs of each stream.
                sdp.Append($"m=audio 9 TCP/LOOP 0\r\na={DirectionName(AudioStream.Direction)}\r\n");
            }
            if (VideoStream != null)
            {
                sdp.Append($"m=video 9 TCP/LOOP 0\r\na={DirectionName(VideoStream.Direction)}\r\n");
            }
            if (DataStream != null)
            {
                sdp.Append("m=application 9 TCP/LOOP 0\r\n");
                foreach (var channel in DataChannels)
                {
                    sdp.Append($"a=x-channel:{channel.Label}\r\n");
                }
            }
            if (isOfferer)
            {
                sdp.Append($"a=candidate:1 1 tcp 2130706431 127.0.0.1 {localPort} typ host tcptype passive\r\n");
            }
            return sdp.ToString();
        }

        private static string DirectionName(StreamDirection direction)
        {
            switch (direction)
            {
                case StreamDirection.SendOnly:
                    return "sendonly";
                case StreamDirection.ReceiveOnly:
                    return "recvonly";
                case StreamDirection.Inactive:
                    return "inactive";
                default:
                    return "sendrecv";
            }
        }

        private void ApplyRemoteDirections(string[] lines)
        {
            string media = null;
            foreach (var line in lines)
            {
                if (line.StartsWith("m="))
                {
                    media = line.Substring(2).Split(' ')[0];
                    continue;
                }
                var direction = line == "a=sendrecv" ? StreamDirection.SendReceive
                    : line == "a=sendonly" ? StreamDirection.SendOnly
                    : line == "a=recvonly" ? StreamDirection.ReceiveOnly
                    : line == "a=inactive" ? StreamDirection.Inactive
                    : (StreamDirection?) null;
                if (direction == null)
                {
                    continue;
                }
                if (media == "audio" && AudioStream != null)
                {
                    AudioStream.RemoteDirection = direction.Value;
                }
                else if (media == "video" && VideoStream != null)
                {
                    VideoStream.RemoteDirection = direction.Value;
                }
            }
        }

        private void AcceptLoop(TcpListener tcpListener)
        {
            while (true)
            {
                TcpClient accepted;
                try
                {
                    accepted = tcpListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                try
                {
                    accepted.ReceiveTimeout = 5000;
                    var frame = ReadFrame(accepted.GetStream());
                    if (frame != null && frame.Item1 == FrameHello && Encoding.UTF8.GetString(frame.Item3) == token)
                    {
                        accepted.ReceiveTimeout = 0;
                        tcpListener.Stop();
                        Attach(accepted);
                        return;
                    }
                    Log.Warn(Tag, "Dropped a link that did not present this connection's token.");
                }
                catch (Exception e)
                {
                    Log.Warn(Tag, "Dropped a link that failed its hello.", e);
                }
                accepted.Dispose();
            }
        }

        private void Dial(int port)
        {
            var dialed = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                dialed.Connect(IPAddress.Loopback, port);
                var tokenBytes = Encoding.UTF8.GetBytes(token);
                lock (sendLock)
                {
                    stream = dialed.GetStream();
                }
                Send(FrameHello, "", tokenBytes);
                Attach(dialed);
            }
            catch (Exception e)
            {
                dialed.Dispose();
                End(ConnectionState.Failing, ConnectionState.Failed, false, e);
            }
        }

        private void Attach(TcpClient linked)
        {
            lock (stateLock)
            {
                if (State > ConnectionState.Connected)
                {
                    linked.Dispose();
                    return;
                }
                client = linked;
                lock (sendLock)
                {
                    stream = linked.GetStream();
                }
            }
            Log.Debug(Tag, $"Connection {Id} linked to {linked.Client.RemoteEndPoint}.");
            StartThread(() => ReadLoop(linked.GetStream()), "receive");
            CheckConnected();
        }

        private void ReadLoop(Stream input)
        {
            try
            {
                while (true)
                {
                    var frame = ReadFrame(input);
                    if (frame == null)
                    {
                        break;
                    }
                    if (frame.Item1 == FrameBye)
                    {
                        End(ConnectionState.Closing, ConnectionState.Closed, false, null);
                        return;
                    }
                    if (frame.Item1 == FrameVideo)
                    {
                        var video = frame.Item3;
                        VideoStream?.Receive(BinaryPrimitives.ReadInt32BigEndian(video), BinaryPrimitives.ReadInt32BigEndian(video.AsSpan(4)),
                            BinaryPrimitives.ReadInt32BigEndian(video.AsSpan(8)), BinaryPrimitives.ReadInt32BigEndian(video.AsSpan(12)));
                        continue;
                    }
                    // Data channel messages share the one TCP link and are matched by label;
                    // FM.IceLink carries data channels over SCTP.
                    var channel = DataChannels.FirstOrDefault(c => c.Label == frame.Item2);
                    if (channel == null)
                    {
                        Log.Warn(Tag, $"Dropped a message for unknown data channel '{frame.Item2}'.");
                        continue;
                    }
                    channel.Receive(frame.Item1, frame.Item3);
                }
                End(ConnectionState.Failing, ConnectionState.Failed, false, new IOException("The peer dropped the link."));
            }
            catch (Exception e)
            {
                End(ConnectionState.Failing, ConnectionState.Failed, false, e);
            }
        }

        /// <summary>
        /// Reads one frame (kind, label, payload): kind byte, 16-bit label length, UTF-8 label, 32-bit
        /// payload length, payload, big-endian; null at the end of the stream.
        /// </summary>
        private static Tuple<byte, string, byte[]> ReadFrame(Stream input)
        {
            var kind = input.ReadByte();
            if (kind < 0)
            {
                return null;
            }
            var header = new byte[2];
            input.ReadExactly(header);
            var label = new byte[BinaryPrimitives.ReadUInt16BigEndian(header)];
            input.ReadExactly(label);
            var length = new byte[4];
            input.ReadExactly(length);
            var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
            input.ReadExactly(payload);
            return Tuple.Create((byte) kind, Encoding.UTF8.GetString(label), payload);
        }

        private void CheckConnected()
        {
            if (client != null && LocalDescription != null && RemoteDescription != null)
            {
                Advance(ConnectionState.Connected);
            }
        }

        /// <summary>
        /// Steps forward through Initializing, Connecting and Connected up to target, raising each.
        /// </summary>
        private void Advance(ConnectionState target)
        {
            lock (raiseLock)
            {
                while (true)
                {
                    ConnectionState next;
                    lock (stateLock)
                    {
                        if (State >= target)
                        {
                            return;
                        }
                        next = State + 1;
                        State = next;
                    }
                    if (next == ConnectionState.Connecting)
                    {
                        connectTimer = new Timer(_ => ConnectTimedOut(), null, Timeout, System.Threading.Timeout.Infinite);
                    }
                    else if (next == ConnectionState.Connected)
                    {
                        connectTimer?.Dispose();
                        if (VideoStream != null)
                        {
                            // Every 100 ms only a video frame header is sent, with no pixel data
                            // and no encoding, and audio is never sent at all; FM.IceLink sends
                            // encoded audio and video as RTP packets.
                            videoTimer = new Timer(_ => SendVideoFrame(), null, 0, 100);
                        }
                    }
                    foreach (var channel in DataChannels)
                    {
                        if (next == ConnectionState.Connecting)
                        {
                            channel.SetState(DataChannelState.Connecting);
                        }
                        else if (next == ConnectionState.Connected)
                        {
                            channel.SetState(DataChannelState.Connected);
                        }
                    }
                    RaiseStateChange();
                }
            }
        }

        /// <summary>
        /// One numbered frame of the local video source, while it is started: its last raised picture,
        /// or a black one of its size. The peer gets its size, orientation and number.
        /// </summary>
        private void SendVideoFrame()
        {
            var source = VideoStream.LocalMedia?.VideoSource;
            if (source == null || source.State != MediaSourceState.Started || !VideoStream.Sends || State != ConnectionState.Connected)
            {
                return;
            }
            var last = source.LastBuffer;
            if (last == null)
            {
                var size = source.PlaceholderSize;
                if (placeholder == null || placeholder.Width != size.Width || placeholder.Height != size.Height)
                {
                    placeholder = VideoBuffer.Blank(size.Width, size.Height, source.OutputFormat);
                }
                last = placeholder;
            }
            var sequenceNumber = Interlocked.Increment(ref videoSequenceNumber);
            var buffer = new VideoBuffer(last.Width, last.Height, last.DataBuffer, last.Format)
            {
                Orientation = last.Orientation,
                RtpSequenceNumbers = new[] { sequenceNumber }
            };
            try
            {
                VideoStream.Processed(new VideoFrame(buffer) { RtpSequenceNumber = sequenceNumber });
                var payload = new byte[16];
                BinaryPrimitives.WriteInt32BigEndian(payload, buffer.Width);
                BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(4), buffer.Height);
                BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(8), buffer.Orientation);
                BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(12), sequenceNumber);
                Send(FrameVideo, "", payload);
            }
            catch (Exception e)
            {
                // The link went down; End stops the timer.
                Log.Debug(Tag, $"Connection {Id} sent no video frame: {e.Message}");
            }
        }

        private void ConnectTimedOut()
        {
            if (State < ConnectionState.Connected)
            {
                End(ConnectionState.Failing, ConnectionState.Failed, false, new TimeoutException($"No link within {Timeout} ms."));
            }
        }

        private void End(ConnectionState ending, ConnectionState ended, bool sendBye, Exception error)
        {
            lock (raiseLock)
            {
                lock (stateLock)
                {
                    if (State > ConnectionState.Connected)
                    {
                        return;
                    }
                    State = ending;
                    Error = error;
                }
                if (error != null)
                {
                    Log.Warn(Tag, $"Connection {Id} failed: {error.Message}");
                }
                RaiseStateChange();
                foreach (var channel in DataChannels)
                {
                    channel.SetState(ended == ConnectionState.Failed ? DataChannelState.Failed : DataChannelState.Closing);
                }
                connectTimer?.Dispose();
                videoTimer?.Dispose();
                listener?.Stop();
                if (sendBye && client != null)
                {
                    try
                    {
                        Send(FrameBye, "", new byte[0]);
                    }
                    catch (Exception)
                    {
                        // The link is already gone.
                    }
                }
                lock (sendLock)
                {
                    stream = null;
                }
                client?.Dispose();
                foreach (var channel in DataChannels)
                {
                    channel.SetState(DataChannelState.Closed);
                }
                lock (stateLock)
                {
                    State = ended;
                }
                RaiseStateChange();
            }
        }

        private void RaiseStateChange()
        {
            Log.Debug(Tag, $"Connection {Id} ({ExternalId}) is {State}.");
            try
            {
                OnStateChange?.Invoke(this);
            }
            catch (Exception e)
            {
                Log.Error(Tag, "OnStateChange threw.", e);
            }
        }

        private static void StartThread(Action body, string name)
        {
            new Thread(() => body()) { IsBackground = true, Name = "FM.IceLink " + name }.Start();
        }

        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }
}
