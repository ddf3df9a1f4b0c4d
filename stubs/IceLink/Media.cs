// Stand-in for FM.IceLink's media model (configs, formats, frames, sources, pipes, sinks, local/remote media, audio and video streams): placeholders that hold state and carry no real audio; video crosses the link as numbered black frames of the source's size.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FM.IceLink
{
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public override string ToString() => $"{Width}x{Height}";
    }

    public class AudioConfig
    {
        public AudioConfig(int clockRate, int channelCount)
        {
            ClockRate = clockRate;
            ChannelCount = channelCount;
        }

        public int ClockRate { get; }

        public int ChannelCount { get; }
    }

    public class VideoConfig
    {
        public VideoConfig(int width, int height, double frameRate)
        {
            Width = width;
            Height = height;
            FrameRate = frameRate;
        }

        public int Width { get; }

        public int Height { get; }

        public double FrameRate { get; }
    }

    public class VideoFormat
    {
        public static readonly VideoFormat Bgra = new VideoFormat("BGRA", 4);
        public static readonly VideoFormat Nv21 = new VideoFormat("NV21", 1.5);
        public static readonly VideoFormat I420 = new VideoFormat("I420", 1.5);

        private VideoFormat(string name, double bytesPerPixel)
        {
            Name = name;
            BytesPerPixel = bytesPerPixel;
        }

        public string Name { get; }

        public string FullName => Name + "/90000";

        internal double BytesPerPixel { get; }
    }

    public class AudioFormat
    {
        public AudioFormat(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public enum LayoutScale
    {
        Contain,
        Cover,
        Stretch
    }

    public enum StreamDirection
    {
        SendReceive,
        SendOnly,
        ReceiveOnly,
        Inactive
    }

    public class VideoBuffer
    {
        public VideoBuffer(int width, int height, DataBuffer dataBuffer, VideoFormat format)
        {
            Width = width;
            Height = height;
            DataBuffer = dataBuffer;
            Format = format;
        }

        public int Width { get; }

        public int Height { get; }

        public DataBuffer DataBuffer { get; }

        public VideoFormat Format { get; }

        /// <summary>
        /// Clockwise rotation in degrees.
        /// </summary>
        public int Orientation { get; set; }

        public int[] RtpSequenceNumbers { get; set; } = new int[0];

        /// <summary>
        /// A black (all-zero) buffer.
        /// </summary>
        internal static VideoBuffer Blank(int width, int height, VideoFormat format)
        {
            return new VideoBuffer(width, height, DataBuffer.Wrap(new byte[(int) (width * height * format.BytesPerPixel)]), format);
        }
    }

    public class VideoFrame
    {
        public VideoFrame(VideoBuffer buffer)
        {
            Buffers = new[] { buffer };
        }

        public VideoBuffer[] Buffers { get; }

        public VideoBuffer LastBuffer => Buffers[Buffers.Length - 1];

        public int RtpSequenceNumber { get; set; }
    }

    public class SourceInput
    {
        public SourceInput(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }
    }

    public enum MediaSourceState
    {
        New,
        Starting,
        Started,
        Stopping,
        Stopped,
        Destroying,
        Destroyed
    }

    /// <summary>
    /// A source that produces no media of its own; Start and Stop only walk the states.
    /// </summary>
    public abstract class MediaSourceBase
    {
        public MediaSourceState State { get; private set; }

        public bool Muted { get; set; }

        public SourceInput Input { get; set; }

        public virtual string Label => GetType().Name;

        internal event Action1<MediaSourceBase> StateChanged;

        public virtual Future<SourceInput[]> GetInputs()
        {
            return Promise<SourceInput[]>.ResolveNow(Input == null ? new SourceInput[0] : new[] { Input });
        }

        public Future<object> Start()
        {
            if (State == MediaSourceState.Started)
            {
                return Promise<object>.ResolveNow(null);
            }
            OnStarting();
            return Change(MediaSourceState.Starting, MediaSourceState.Started, DoStart);
        }

        public Future<object> Stop()
        {
            if (State != MediaSourceState.Started)
            {
                return Promise<object>.ResolveNow(null);
            }
            return Change(MediaSourceState.Stopping, MediaSourceState.Stopped, DoStop);
        }

        public void Destroy()
        {
            if (State == MediaSourceState.Started)
            {
                // A stop still running is not waited for: a source that stops on the UI thread (the AR camera) could
                // not stop while the UI thread waits here. It is destroyed once stopped.
                var stop = Stop();
                if (stop.State == FutureState.Pending)
                {
                    stop.Then(_ => Destroy());
                    return;
                }

                stop.WaitForResult();
            }
            State = MediaSourceState.Destroying;
            DoDestroy();
            State = MediaSourceState.Destroyed;
        }

        protected virtual Future<object> DoStart()
        {
            return Promise<object>.ResolveNow(null);
        }

        protected virtual Future<object> DoStop()
        {
            return Promise<object>.ResolveNow(null);
        }

        protected virtual void DoDestroy()
        {
        }

        internal virtual void OnStarting()
        {
        }

        private Future<object> Change(MediaSourceState during, MediaSourceState after, Func<Future<object>> action)
        {
            var before = State;
            State = during;
            var result = new Promise<object>();
            action().Then(_ =>
            {
                State = after;
                StateChanged?.Invoke(this);
                result.Resolve(null);
            }).Fail(e =>
            {
                State = before;
                result.Reject(e);
            });
            return result;
        }
    }

    public class AudioSource : MediaSourceBase
    {
        public AudioSource(AudioConfig config)
        {
            Config = config;
        }

        public AudioConfig Config { get; }
    }

    public class VideoSource : MediaSourceBase
    {
        private VideoFrame lastFrame;

        public VideoSource(VideoFormat outputFormat)
        {
            OutputFormat = outputFormat;
        }

        public VideoFormat OutputFormat { get; }

        public event Action1<VideoFrame> OnRaiseFrame;

        public void RaiseFrame(VideoFrame frame)
        {
            lastFrame = frame;
            OnRaiseFrame?.Invoke(frame);
        }

        internal VideoBuffer LastBuffer => lastFrame?.LastBuffer;

        internal virtual Size PlaceholderSize => new Size(640, 480);
    }

    public class CameraSourceBase : VideoSource
    {
        public CameraSourceBase(VideoFormat outputFormat, VideoConfig targetConfig) : base(outputFormat)
        {
            TargetConfig = targetConfig;
            Config = targetConfig;
        }

        /// <summary>
        /// The config asked for; it becomes Config at the next start.
        /// </summary>
        public VideoConfig TargetConfig { get; set; }

        public VideoConfig Config { get; private set; }

        internal override void OnStarting()
        {
            Config = TargetConfig;
        }

        internal override Size PlaceholderSize => new Size(Config.Width, Config.Height);
    }

    public class VideoTrack
    {
        public VideoTrack(VideoSource source)
        {
            Source = source;
        }

        public VideoSource Source { get; }

        /// <summary>
        /// A remote track's last received frame.
        /// </summary>
        internal VideoBuffer ReceivedBuffer { get; set; }

        /// <summary>
        /// The source's last raised frame (a remote track's last received one), or a black BGRA frame
        /// of its size while it is started; rejects when there is neither.
        /// </summary>
        public Future<VideoBuffer> GrabFrame()
        {
            if ((Source?.LastBuffer ?? ReceivedBuffer) != null)
            {
                return Promise<VideoBuffer>.ResolveNow(Source?.LastBuffer ?? ReceivedBuffer);
            }
            if (Source == null || Source.State != MediaSourceState.Started)
            {
                return Promise<VideoBuffer>.RejectNow(new InvalidOperationException("No video frame is available."));
            }
            var size = Source.PlaceholderSize;
            return Promise<VideoBuffer>.ResolveNow(VideoBuffer.Blank(size.Width, size.Height, VideoFormat.Bgra));
        }
    }

    public class VideoPipe
    {
        public event Action1<VideoFrame> OnRaiseFrame;

        protected void RaiseFrame(VideoFrame frame)
        {
            OnRaiseFrame?.Invoke(frame);
        }
    }

    /// <summary>
    /// In this stub a video encoder has an empty body and takes and raises no frames. In IceLink a
    /// video encoder compresses the frames it is given for its codec. Here the local media only
    /// holds the encoders in a list.
    /// </summary>
    public class VideoEncoder : VideoPipe
    {
    }

    public class VideoDecoder : VideoPipe
    {
        /// <summary>
        /// The stand-in's frames are already decoded; they are raised as they are.
        /// </summary>
        internal void Decode(VideoFrame frame)
        {
            RaiseFrame(frame);
        }
    }

    /// <summary>
    /// This video sink is empty and takes in no frames. In IceLink a video sink is the end of a
    /// video track, where frames are consumed, for example by a recorder or a renderer.
    /// </summary>
    public class VideoSink
    {
    }

    /// <summary>
    /// This audio encoder is empty and encodes nothing. In IceLink an audio encoder compresses the
    /// captured sound for its codec.
    /// </summary>
    public class AudioEncoder
    {
    }

    /// <summary>
    /// This audio decoder is empty and decodes nothing. In IceLink an audio decoder turns received
    /// packets back into sound.
    /// </summary>
    public class AudioDecoder
    {
    }

    /// <summary>
    /// This audio sink is empty and plays or stores no sound. In IceLink an audio sink is where a
    /// track's audio ends up, for example a speaker or a recorder.
    /// </summary>
    public class AudioSink
    {
    }

    /// <summary>
    /// This echo cancellation pipe is empty and leaves no audio changed. In IceLink the pipe
    /// removes the played-back sound from the captured sound.
    /// </summary>
    public class AecPipe
    {
    }

    public abstract class ViewSink<T>
    {
        public T View { get; protected set; }
    }

    /// <summary>
    /// Acoustic echo cancellation shared by the local and remote media; its processor and output
    /// mixer are made when the first media with audio initializes.
    /// </summary>
    public abstract class AecContext
    {
        private readonly object gate = new object();

        public AecPipe Processor { get; private set; }

        public AudioSink OutputMixerSink { get; private set; }

        protected abstract AecPipe CreateProcessor();

        protected abstract AudioSink CreateOutputMixerSink(AudioConfig config);

        internal void Start(AudioConfig config)
        {
            lock (gate)
            {
                if (Processor == null)
                {
                    Processor = CreateProcessor();
                    OutputMixerSink = CreateOutputMixerSink(config);
                }
            }
        }
    }

    /// <summary>
    /// Local media: the audio and video sources an AudioStream or VideoStream sends.
    /// </summary>
    public abstract class RtcLocalMedia
    {
        protected static readonly AudioConfig DefaultAudioConfig = new AudioConfig(48000, 2);

        public string Id { get; } = Guid.NewGuid().ToString("N");

        public AudioSource AudioSource { get; protected set; }

        public VideoSource VideoSource { get; protected set; }

        public VideoTrack VideoTrack { get; protected set; }
    }

    /// <summary>
    /// Remote media: where an AudioStream or VideoStream would play what it receives.
    /// </summary>
    public abstract class RtcRemoteMedia
    {
        protected static readonly AudioConfig DefaultAudioConfig = new AudioConfig(48000, 2);

        public string Id { get; } = Guid.NewGuid().ToString("N");

        public VideoTrack VideoTrack { get; } = new VideoTrack(null);

        /// <summary>
        /// The size of the last received frame; 0x0 before the first.
        /// </summary>
        public Size VideoSize { get; protected set; } = new Size(0, 0);

        /// <summary>
        /// Null until the first frame is received.
        /// </summary>
        public VideoDecoder ActiveVideoDecoder { get; protected set; }

        internal abstract void ReceiveFrame(VideoFrame frame);
    }

    public abstract class RtcLocalMedia<T> : RtcLocalMedia
    {
        private readonly bool disableAudio;
        private readonly bool disableVideo;
        private readonly AecContext aecContext;
        private readonly List<object> pipeline = new List<object>();

        protected RtcLocalMedia(bool disableAudio, bool disableVideo, AecContext aecContext)
        {
            this.disableAudio = disableAudio;
            this.disableVideo = disableVideo;
            this.aecContext = aecContext;
        }

        public T View => ViewSink == null ? default(T) : ViewSink.View;

        public ViewSink<T> ViewSink { get; private set; }

        public VideoPipe ActiveVideoConverter { get; private set; }

        public event Action0 OnVideoStarted;

        public event Action0 OnVideoStopped;

        public event Action1<Size> OnVideoSize;

        /// <summary>
        /// Builds the sources and the (placeholder) pipeline through the Create methods.
        /// </summary>
        public void Initialize()
        {
            if (!disableAudio)
            {
                aecContext?.Start(DefaultAudioConfig);
                AudioSource = CreateAudioSource(DefaultAudioConfig);
                pipeline.Add(CreateOpusEncoder(DefaultAudioConfig));
            }
            if (!disableVideo)
            {
                VideoSource = CreateVideoSource();
                VideoTrack = new VideoTrack(VideoSource);
                ViewSink = CreateViewSink();
                ActiveVideoConverter = CreateImageConverter(VideoFormat.I420);
                pipeline.Add(CreateVp8Encoder());
                pipeline.Add(CreateVp9Encoder());
                pipeline.Add(CreateH264Encoder());
                if (VideoSource != null)
                {
                    VideoSource.StateChanged += VideoSourceStateChanged;
                }
            }
        }

        public Future<SourceInput[]> GetAudioSourceInputs()
        {
            return AudioSource == null ? Promise<SourceInput[]>.ResolveNow(new SourceInput[0]) : AudioSource.GetInputs();
        }

        public Future<object> ChangeAudioSourceInput(SourceInput input)
        {
            if (AudioSource == null)
            {
                return Promise<object>.RejectNow(new InvalidOperationException("There is no audio source."));
            }
            AudioSource.Input = input;
            return Promise<object>.ResolveNow(null);
        }

        public void Destroy()
        {
            if (VideoSource != null)
            {
                VideoSource.StateChanged -= VideoSourceStateChanged;
            }
            AudioSource?.Destroy();
            VideoSource?.Destroy();
            pipeline.Clear();
        }

        protected virtual VideoSource CreateVideoSource() => null;

        protected virtual ViewSink<T> CreateViewSink() => null;

        protected virtual VideoPipe CreateImageConverter(VideoFormat outputFormat) => null;

        protected virtual VideoSink CreateVideoRecorder(VideoFormat inputFormat) => null;

        protected virtual VideoEncoder CreateVp8Encoder() => null;

        protected virtual VideoEncoder CreateVp9Encoder() => null;

        protected virtual VideoEncoder CreateH264Encoder() => null;

        protected virtual AudioSink CreateAudioRecorder(AudioFormat inputFormat) => null;

        protected virtual AudioSource CreateAudioSource(AudioConfig config) => null;

        protected virtual AudioEncoder CreateOpusEncoder(AudioConfig config) => null;

        private void VideoSourceStateChanged(MediaSourceBase source)
        {
            if (source.State == MediaSourceState.Started)
            {
                OnVideoStarted?.Invoke();
                OnVideoSize?.Invoke(((VideoSource) source).PlaceholderSize);
            }
            else if (source.State == MediaSourceState.Stopped)
            {
                OnVideoStopped?.Invoke();
            }
        }
    }

    public abstract class RtcRemoteMedia<T> : RtcRemoteMedia
    {
        private readonly bool disableAudio;
        private readonly bool disableVideo;
        private readonly AecContext aecContext;
        private readonly List<object> pipeline = new List<object>();

        protected RtcRemoteMedia(bool disableAudio, bool disableVideo, AecContext aecContext)
        {
            this.disableAudio = disableAudio;
            this.disableVideo = disableVideo;
            this.aecContext = aecContext;
        }

        public T View => ViewSink == null ? default(T) : ViewSink.View;

        public ViewSink<T> ViewSink { get; private set; }

        public event Action1<Size> OnVideoSize;

        public event Action1<VideoDecoder> OnActiveVideoDecoderChange;

        /// <summary>
        /// Builds the view and the (placeholder) pipeline through the Create methods.
        /// </summary>
        public void Initialize()
        {
            if (!disableAudio)
            {
                aecContext?.Start(DefaultAudioConfig);
                pipeline.Add(CreateAudioSink(DefaultAudioConfig));
                pipeline.Add(CreateOpusDecoder(DefaultAudioConfig));
                pipeline.Add(CreatePcmuDecoder(new AudioConfig(8000, 1)));
                pipeline.Add(CreatePcmaDecoder(new AudioConfig(8000, 1)));
            }
            if (!disableVideo)
            {
                ViewSink = CreateViewSink();
                pipeline.Add(CreateImageConverter(VideoFormat.Bgra));
                pipeline.Add(CreateVp8Decoder());
                pipeline.Add(CreateVp9Decoder());
                pipeline.Add(CreateH264Decoder());
            }
        }

        public void Destroy()
        {
            pipeline.Clear();
        }

        /// <summary>
        /// The first frame makes the first video decoder active; a frame of another size raises
        /// OnVideoSize; then the decoder raises the frame.
        /// </summary>
        internal override void ReceiveFrame(VideoFrame frame)
        {
            if (ActiveVideoDecoder == null)
            {
                var decoder = pipeline.OfType<VideoDecoder>().FirstOrDefault();
                if (decoder == null)
                {
                    return;
                }
                ActiveVideoDecoder = decoder;
                OnActiveVideoDecoderChange?.Invoke(decoder);
            }
            var buffer = frame.LastBuffer;
            if (VideoSize.Width != buffer.Width || VideoSize.Height != buffer.Height)
            {
                VideoSize = new Size(buffer.Width, buffer.Height);
                OnVideoSize?.Invoke(VideoSize);
            }
            VideoTrack.ReceivedBuffer = buffer;
            ActiveVideoDecoder.Decode(frame);
        }

        protected virtual AudioSink CreateAudioRecorder(AudioFormat inputFormat) => null;

        protected virtual AudioSink CreateAudioSink(AudioConfig config) => null;

        protected virtual AudioDecoder CreateOpusDecoder(AudioConfig config) => null;

        protected virtual AudioDecoder CreatePcmuDecoder(AudioConfig config) => null;

        protected virtual AudioDecoder CreatePcmaDecoder(AudioConfig config) => null;

        protected virtual VideoDecoder CreateH264Decoder() => null;

        protected virtual VideoDecoder CreateVp8Decoder() => null;

        protected virtual VideoDecoder CreateVp9Decoder() => null;

        protected virtual VideoPipe CreateImageConverter(VideoFormat outputFormat) => null;

        protected virtual VideoSink CreateVideoRecorder(VideoFormat inputFormat) => null;

        protected virtual ViewSink<T> CreateViewSink() => null;
    }

    /// <summary>
    /// An audio stream: its direction is announced in the descriptions; no audio is sent.
    /// </summary>
    public class AudioStream
    {
        public AudioStream(RtcLocalMedia localMedia, RtcRemoteMedia remoteMedia)
        {
            LocalMedia = localMedia;
            RemoteMedia = remoteMedia;
            Direction = DefaultDirection(localMedia != null, remoteMedia != null);
        }

        public RtcLocalMedia LocalMedia { get; }

        public RtcRemoteMedia RemoteMedia { get; }

        public StreamDirection Direction { get; set; }

        /// <summary>
        /// The peer's direction, from its description.
        /// </summary>
        public StreamDirection RemoteDirection { get; internal set; } = StreamDirection.Inactive;

        internal static StreamDirection DefaultDirection(bool send, bool receive)
        {
            return send && receive ? StreamDirection.SendReceive
                : send ? StreamDirection.SendOnly
                : receive ? StreamDirection.ReceiveOnly
                : StreamDirection.Inactive;
        }
    }

    /// <summary>
    /// A video stream: its direction is announced in the descriptions. While the link is up, the local
    /// source is started and both directions allow it, the connection sends a numbered frame ten times a
    /// second (OnProcessedFrame here, OnReceiveFrame and the remote media's decoder on the peer).
    /// </summary>
    public class VideoStream
    {
        public VideoStream(RtcLocalMedia localMedia, RtcRemoteMedia remoteMedia)
        {
            LocalMedia = localMedia;
            RemoteMedia = remoteMedia;
            Direction = AudioStream.DefaultDirection(localMedia != null, remoteMedia != null);
        }

        public RtcLocalMedia LocalMedia { get; }

        public RtcRemoteMedia RemoteMedia { get; }

        public StreamDirection Direction { get; set; }

        public StreamDirection RemoteDirection { get; internal set; } = StreamDirection.Inactive;

        public event Action1<VideoFrame> OnProcessedFrame;

        public event Action1<VideoFrame> OnReceiveFrame;

        private VideoBuffer received;

        internal bool Sends => (Direction == StreamDirection.SendReceive || Direction == StreamDirection.SendOnly)
                               && (RemoteDirection == StreamDirection.SendReceive || RemoteDirection == StreamDirection.ReceiveOnly);

        internal void Processed(VideoFrame frame)
        {
            OnProcessedFrame?.Invoke(frame);
        }

        /// <summary>
        /// A frame from the peer: a black BGRA picture of its size and orientation.
        /// </summary>
        internal void Receive(int width, int height, int orientation, int sequenceNumber)
        {
            if (received == null || received.Width != width || received.Height != height)
            {
                received = VideoBuffer.Blank(width, height, VideoFormat.Bgra);
            }
            var buffer = new VideoBuffer(width, height, received.DataBuffer, VideoFormat.Bgra)
            {
                Orientation = orientation,
                RtpSequenceNumbers = new[] { sequenceNumber }
            };
            var frame = new VideoFrame(buffer) { RtpSequenceNumber = sequenceNumber };
            RemoteMedia?.ReceiveFrame(frame);
            OnReceiveFrame?.Invoke(frame);
        }
    }
}
