/*
 * Wraps a remote participant's media and reports its video size and whether frames are still
 * arriving. Activate hooks the base media's size and decoder events and creates a stopped timer;
 * each decoded frame marks the stream alive and restarts the timer, and a gap longer than the
 * timeout marks it not alive. Deactivate undoes this so Activate can run again, and Dispose also
 * destroys the base media.
 */
using System;
using Android.Content;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.IceLink;
using System.Threading;
using System.Threading.Tasks;
using FM.IceLink;
using Size = SelmeVex.TeleService.RequesterClient.Core.Common.Size;
using AecContext = SelmeVex.TeleService.RequesterClient.IceLink.AecContext;
using Timer = System.Threading.Timer;

namespace RequesterClient.IceLink.Signalling
{
    public class RemoteStreamMedia : RemoteMedia, IStreamMedia, IDisposable
    {
        private Timer lastFrameTimer;
        private VideoDecoder videoDecoder;
        private ConferenceView formsConferenceView;
        private bool isAlive;
        private bool isInitialized;

        public event EventHandler<Size> StreamSizeChanged;
        public event EventHandler<bool> IsAliveChanged;

        public Connection Connection { get; private set; }
    
        /// <summary>
        /// Returns whether a video stream is received or not.
        /// </summary>
        public bool IsVideoStreamActive
        {
            get { return VideoSize.Width != 0 && VideoSize.Height != 0 && ActiveVideoDecoder != null; }
        }

        public object GetNativeView()
        {
            // The view wrapper is made on first request and cached until Dispose clears it.
            return formsConferenceView ?? (formsConferenceView = new ConferenceView(View));
        }

        public Guid UserId { get; }

        public bool IsAlive
        {
            get
            {
                return isAlive;
            }

            // IsAliveChanged is raised only when the value actually changes.
            private set
            {
                if (isAlive == value)
                {
                    return;
                }

                isAlive = value;
                IsAliveChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Starting at 10x10 means a first reported size of 10x10 raises no StreamSizeChanged.
        /// </summary>
        public Size LastKnownStreamSize { get; private set; } = new Size(10,10);

        public double IsAliveTimeoutInSeconds { get; set; } = 2;

        public RemoteStreamMedia(Guid userId, Context context, bool disableAudio, bool disableVideo, AecContext aecContext) : base(context, disableAudio, disableVideo, aecContext)
        {
            UserId = userId;
        }

        public async Task<Frame> CaptureFrame()
        {
            // A new converter per call gives each capture its own pending task.
            MediaFrameConverter mediaFrameConverter = new MediaFrameConverter(VideoTrack);
            return await mediaFrameConverter.Convert();
        }

        public double ScalingFactor => 1;

        public void Dispose()
        {
            formsConferenceView = null;
            Deactivate();
            Destroy();
        }

        public void Activate(Connection connection)
        {
            // Later calls are ignored until Deactivate clears the flag.
            if (isInitialized)
            {
                return;
            }

            Connection = connection ?? throw new ArgumentNullException(nameof(connection));

            lastFrameTimer = new Timer(LastFrameTimedOut, null, Timeout.Infinite, Timeout.Infinite);
            // Removing before adding keeps this handler from being attached twice.
            OnVideoSize -= VideoSizeChanged;
            OnVideoSize += VideoSizeChanged;
            OnActiveVideoDecoderChange += VideoDecoderChanged;

            isInitialized = true;
        }

        public void Deactivate()
        {
            lastFrameTimer?.Dispose();
            lastFrameTimer = null;
            OnVideoSize -= VideoSizeChanged;
            if (videoDecoder != null) videoDecoder.OnRaiseFrame -= VideoFrameRaising;
            OnActiveVideoDecoderChange -= VideoDecoderChanged;
            // Subscribers are dropped before IsAlive is reset, so that reset notifies no one.
            StreamSizeChanged = null;
            IsAliveChanged = null;

            IsAlive = false;
            isInitialized = false;
        }

        private void VideoDecoderChanged(VideoDecoder decoder)
        {
            // The frame handler moves from the previous decoder to the new one.
            if (videoDecoder != null) videoDecoder.OnRaiseFrame -= VideoFrameRaising;
            decoder.OnRaiseFrame += VideoFrameRaising;
            videoDecoder = decoder;
        }
        
        private void VideoFrameRaising(VideoFrame p)
        {
            IsAlive = IsVideoStreamActive;
            // A zero period makes this one-shot: each frame pushes the deadline back by the
            // timeout, 2 seconds by default, so only a longer gap lets LastFrameTimedOut run.
            lastFrameTimer.Change(TimeSpan.FromSeconds(IsAliveTimeoutInSeconds), TimeSpan.Zero);
        }
        
        private void VideoSizeChanged(FM.IceLink.Size size)
        {
            // With 10x10 stored, 640x480 is stored and raised; a repeated 640x480 is ignored.
            if (LastKnownStreamSize.Width == size.Width && LastKnownStreamSize.Height == size.Height) return;
            LastKnownStreamSize = new Size(size.Width, size.Height);
            StreamSizeChanged?.Invoke(this, LastKnownStreamSize);
        }


        private void LastFrameTimedOut(object state)
        {
            // Runs on a thread-pool thread, so IsAliveChanged handlers may run off the UI thread.
            IsAlive = false;
        }
    }
}
