/*
 * Adapts the IceLink Android local media to the app's camera, audio and stream interfaces. Start
 * and stop calls run on the UI thread through Device.BeginInvokeOnMainThread, and a
 * TaskCompletionSource lets callers on any thread await the outcome. The base video events,
 * subscribed in the constructor, keep IsVideoPlaying and LastKnownStreamSize current and forward
 * changes through this class's events. InitializeMedia must run before SwitchCameraDevice can act,
 * because CameraCount stays 0 until then. Dispose unsubscribes, clears every handler and destroys
 * the base media.
 */
#region Using Directives

using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Media;
using FM.IceLink;
using FM.IceLink.Android;
using FM.IceLink.Yuv;
using Plugin.CurrentActivity;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.IceLink;
using Xamarin.Forms;
using MediaDevice = SelmeVex.TeleService.RequesterClient.Core.Media.MediaDevice;
using Frame = SelmeVex.TeleService.RequesterClient.Core.Media.Frame;
using Camera = Android.Hardware.Camera;
using Size = SelmeVex.TeleService.RequesterClient.Core.Common.Size;
using VideoConfig = SelmeVex.TeleService.RequesterClient.Core.Common.VideoConfig;
using GalaSoft.MvvmLight.Ioc;
using AecContext = SelmeVex.TeleService.RequesterClient.IceLink.AecContext;

#endregion

namespace RequesterClient.IceLink.Signalling
{
    public class LocalStreamMedia : LocalMedia, IStreamMedia, IDisposable, ICameraMedia, IAudioInputMedia
    {
        #region Fields

        /// <summary>
        /// Makes InitializeMedia enumerate cameras only once; Dispose resets it so a later call
        /// enumerates again.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Backing field for IsFrontFacing; the getter hides it while video is not playing.
        /// </summary>
        private bool isFrontFacing;

        /// <summary>
        /// Placeholder until a real size arrives; the setter replaces it only when a different
        /// scaled size comes in.
        /// </summary>
        private Size lastKnownStreamSize = new Size(10, 10);

        #endregion

        #region Properties

        /// <summary>
        /// Resolved from the IoC container on first use rather than during construction.
        /// </summary>
        private Lazy<ILogger> Logger { get; } =
            new Lazy<ILogger>(() => SimpleIoc.Default.GetInstance<ILogger>().Tag("LocalStreamMedia"));

        #endregion

        #region Constructor

        public LocalStreamMedia(Context context, bool disableAudio, bool disableVideo, AecContext aecContext)
            : base(context, disableAudio, disableVideo, aecContext)
        {
            // Subscribes to the base start, stop and size events; Dispose removes the same three
            // handlers.
            SetupCameraEvents();
        }

        #endregion

        #region IMedia

        public Size LastKnownStreamSize
        {
            get => lastKnownStreamSize;

            // Applies the active ImageConverter's Scale, or 1.0 when none is active, and truncates
            // to int. For example, 1280x720 at scale 0.5 becomes 640x360. An equal size returns
            // early, so StreamSizeChanged fires only on a real change.
            private set
            {
                double scalingFactor = (ActiveVideoConverter as ImageConverter)?.Scale ?? 1.0;

                var scaledSize = new Size(((int) (value.Width * scalingFactor)), ((int) (value.Height * scalingFactor)));

                if (lastKnownStreamSize.Width == scaledSize.Width && lastKnownStreamSize.Height == scaledSize.Height)
                    return;

                lastKnownStreamSize = scaledSize;
                StreamSizeChanged?.Invoke(this, lastKnownStreamSize);

                Logger.Value.Verbose(
                    $"LocalMedia_RaiseFrame frameWidth:{scaledSize.Width}, frameHeight:{scaledSize.Height}");
            }
        }

        /// <summary>
        /// Alive means the camera stream is currently playing, per the base video events.
        /// </summary>
        public bool IsAlive => IsVideoPlaying;

        #endregion

        #region ICameraMedia

        public event EventHandler<Size> StreamSizeChanged;

        public object GetNativeView()
        {
            // Wraps the base CameraView in a new ConferenceView on every call.
            return new ConferenceView(CameraView);
        }

        /// <summary>
        /// Aliases VideoPlayingChanged, so subscribing here receives the same true/false
        /// notifications. Clearing VideoPlayingChanged in Dispose drops these subscribers as well.
        /// </summary>
        public event EventHandler<bool> IsAliveChanged
        {
            add => VideoPlayingChanged += value;
            remove => VideoPlayingChanged -= value;
        }

        public event EventHandler<bool> VideoPlayingChanged;

        /// <summary>
        /// A fixed list of 16 configurations: eight sizes, each at 15 and 30 fps. It is not queried
        /// from the camera hardware.
        /// </summary>
        public Task<VideoConfig[]> GetSupportedConfigurations()
        {
            return Task.FromResult(new[]
            {
                new VideoConfig(new Size(320, 240), 15),
                new VideoConfig(new Size(320, 240), 30),

                new VideoConfig(new Size(640, 360), 15),
                new VideoConfig(new Size(640, 360), 30),

                new VideoConfig(new Size(640, 480), 15),
                new VideoConfig(new Size(640, 480), 30),

                new VideoConfig(new Size(768, 432), 15),
                new VideoConfig(new Size(768, 432), 30),

                new VideoConfig(new Size(800, 600), 15),
                new VideoConfig(new Size(800, 600), 30),

                new VideoConfig(new Size(1024, 576), 15),
                new VideoConfig(new Size(1024, 576), 30),

                new VideoConfig(new Size(1024, 768), 15),
                new VideoConfig(new Size(1024, 768), 30),

                new VideoConfig(new Size(1280, 720), 15),
                new VideoConfig(new Size(1280, 720), 30),
            });
        }

        public VideoConfig CurrentVideoConfig
        {
            get
            {
                // Reads the source's current config; the cast requires the video source to be a
                // CameraSourceBase. The frame rate is truncated, so 29.97 becomes 29.
                var config = ((CameraSourceBase) VideoSource).Config;
                return new VideoConfig(new Size(config.Width, config.Height), (int) config.FrameRate);
            }
        }

        /// <summary>
        /// A started source is stopped, given the new TargetConfig and restarted so the config
        /// takes effect now. In any other state, including Starting, only the target is set, and it
        /// applies on the next start.
        /// </summary>
        public async Task UpdateConfiguration(VideoConfig config)
        {
            if (VideoSource.State == MediaSourceState.Started)
            {
                await ((CameraSourceBase) VideoSource).Stop().AsTask();
                ((CameraSourceBase) VideoSource).TargetConfig =
                    new FM.IceLink.VideoConfig(config.Size.Width, config.Size.Height, config.FrameRate);
                await ((CameraSourceBase) VideoSource).Start().AsTask();
            }
            else
            {
                ((CameraSourceBase) VideoSource).TargetConfig =
                    new FM.IceLink.VideoConfig(config.Size.Width, config.Size.Height, config.FrameRate);
            }
        }

        public bool IsFrontFacing
        {
            // Reports false whenever video is not playing, even if the front input is selected.
            get => IsVideoPlaying && isFrontFacing; private set => isFrontFacing = value;
        }

        /// <summary>
        /// Stays 0 until InitializeMedia has counted the video inputs.
        /// </summary>
        public int CameraCount { get; private set; }

        #endregion

        #region IAudioMedia

        /// <summary>
        /// A missing audio source is reported as muted.
        /// </summary>
        public bool IsMuted => AudioSource?.Muted ?? true;

        public async Task<MediaDevice[]> GetAvailableInputs()
        {
            var devices = await GetAudioSourceInputs().AsTask();

            // Maps IceLink inputs to core MediaDevice entries by id and name.
            return devices.Select(i => new MediaDevice(i.Id, i.Name)).ToArray();
        }

        public event EventHandler<bool> AudioMutedChanged;

        #endregion

        #region IVideoMedia

        public bool IsVideoPlaying { get; private set; }

        #endregion

        #region IStreamMedia

        public bool IsFlashlightEnabled
        {
            get
            {
                var nativeSource = VideoSource as CameraSource;
                // Reads the live camera parameters. It is false when the source is not a
                // CameraSource or no camera is open.
                return nativeSource?.Camera?.GetParameters().FlashMode == Camera.Parameters.FlashModeTorch;
            }
            set
            {
                // Setting is ignored while video is not playing. The camera parameters are read,
                // changed and written back as a whole.
                if (IsVideoPlaying == false)
                    return;

                var nativeSource = VideoSource as CameraSource;
                var camera = nativeSource?.Camera;

                if (camera == null)
                    return;

                var parameters = camera.GetParameters();
                parameters.FlashMode = value
                    ? Camera.Parameters.FlashModeTorch
                    : Camera.Parameters.FlashModeOff;
                camera.SetParameters(parameters);
            }
        }

        #endregion

        #region Public method

        public async Task StartAudioInput()
        {
            // Returns at once if the source is already started or starting, without waiting for a
            // pending start to finish.
            if (AudioSource.State == MediaSourceState.Started || AudioSource.State == MediaSourceState.Starting)
                return;

            var startCompletionSource = new TaskCompletionSource<bool>();

            // Starts on the UI thread, then unmutes and raises AudioMutedChanged(false). A failure
            // is logged and surfaces to the awaiting caller as a MediaException; an
            // UnauthorizedAccessException is tagged Initialization.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await ((MediaSourceBase) AudioSource).Start().AsTask();
                    AudioSource.Muted = false;
                    AudioMutedChanged?.Invoke(this, false);
                    startCompletionSource.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Value.LogEvent(EventType.StartControllerOrInput, MetricsType.VideoError,
                        $"AudioError: {ex.Message}");
                    startCompletionSource.TrySetException(new MediaException(ex.Message, ex,
                        ex is UnauthorizedAccessException ? MediaExceptionType.Initialization : MediaExceptionType.None));
                }
            });

            await startCompletionSource.Task;
        }

        public async Task StartCameraInput()
        {
            // Same pattern as StartAudioInput. Playing-state events come from the base
            // OnVideoStarted, not from here, and an UnauthorizedAccessException is tagged
            // CameraInitialization.
            if (VideoSource.State == MediaSourceState.Started || VideoSource.State == MediaSourceState.Starting)
                return;

            var startCompletionSource = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await ((MediaSourceBase) VideoSource).Start().AsTask();
                    VideoSource.Muted = false;
                    startCompletionSource.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Logger.Value.LogEvent(EventType.StartControllerOrInput, MetricsType.VideoError,
                        $"CameraError: {ex.Message}");
                    startCompletionSource.TrySetException(new MediaException(ex.Message, ex,
                        ex is UnauthorizedAccessException ? MediaExceptionType.CameraInitialization : MediaExceptionType.None));
                }
            });

            await startCompletionSource.Task;
        }

        public Task StopAudioInput()
        {
            // Only a started or starting source is stopped; otherwise an already-completed task is
            // returned.
            if (AudioSource.State != MediaSourceState.Started && AudioSource.State != MediaSourceState.Starting)
                return Task.CompletedTask;

            var stopCompletionSource = new TaskCompletionSource<bool>();

            // Stops on the UI thread, then marks the source muted and raises
            // AudioMutedChanged(true). The MediaException on failure carries only the message.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await ((MediaSourceBase) AudioSource).Stop().AsTask();
                    AudioSource.Muted = true;
                    AudioMutedChanged?.Invoke(this, true);
                    stopCompletionSource.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    stopCompletionSource.TrySetException(new MediaException(ex.Message, MediaExceptionType.None));
                }
            });

            return stopCompletionSource.Task;
        }

        /// <summary>
        /// Flips mute without starting or stopping the source and raises the new mute value.
        /// Nothing happens when there is no audio source.
        /// </summary>
        public void ToggleMuteAudioInput()
        {
            if (AudioSource == null)
                return;

            AudioSource.Muted = !AudioSource.Muted;
            AudioMutedChanged?.Invoke(this, AudioSource.Muted);
        }

        /// <summary>
        /// Mirrors StopAudioInput for the camera; VideoPlayingChanged(false) arrives through the
        /// base OnVideoStopped.
        /// </summary>
        public Task StopCameraInput()
        {
            if (VideoSource.State != MediaSourceState.Started && VideoSource.State != MediaSourceState.Starting)
                return Task.CompletedTask;

            var stopCompletionSource = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await ((MediaSourceBase) VideoSource).Stop().AsTask();
                    VideoSource.Muted = true;
                    stopCompletionSource.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    stopCompletionSource.TrySetException(new MediaException(ex.Message, MediaExceptionType.None));
                }
            });

            return stopCompletionSource.Task;
        }

        /// <summary>
        /// With zero or one input there is nothing to choose, so no sheet is shown. Options are
        /// keyed by device name, and ToDictionary throws on two inputs with the same name.
        /// </summary>
        public async Task ChangeAudioInput()
        {
            var sourceInput = await GetAudioSourceInputs().AsTask();

            if (sourceInput.Length <= 1)
                return;

            var dialogService = SimpleIoc.Default.GetInstance<IDialogService>();

            var options = sourceInput.ToDictionary(device => device.Name, device => AutomationIdContainer<SourceInput>.Create(device, device.Id));

            // Adds a mute or unmute entry with a null element. Any choice whose element is not a
            // SourceInput toggles mute below.
            if (AudioSource != null)
                options.Add(AudioSource.Muted ? AppResources.UnmuteLabel : AppResources.MuteLabel,
                    AutomationIdContainer<SourceInput>.Create(null, "mute"));

            if (options.Any() == false)
                return;

            // A null choice means the sheet was dismissed.
            var choice = await dialogService.ShowActionSheet(options);

            if (choice == null)
                return;

            if (choice.Element is SourceInput selectedAudioSource)
            {
                await TryChangeAudioSource(selectedAudioSource);
            }
            else
            {
                ToggleMuteAudioInput();
            }
        }

        /// <summary>
        /// Throws if the track's source is not a CameraSource. Fewer than two cameras returns
        /// without change, which includes CameraCount 0 before InitializeMedia.
        /// </summary>
        public async Task SwitchCameraDevice(bool isFrontFacing)
        {
            var nativeSource = VideoTrack.Source as CameraSource;
            if (nativeSource == null)
                throw new ArgumentNullException(nameof(nativeSource));

            if (CameraCount < 2)
            {
                Logger.Value.Debug($"Device has only 1 camera. IsFrontFacing={this.isFrontFacing}");
                return;
            }

            SourceInput input = isFrontFacing ? nativeSource.FrontInput : nativeSource.BackInput;

            // Compares by reference to the current input, so choosing the side already in use does
            // nothing.
            if (ReferenceEquals(input, nativeSource.Input))
            {
                Logger.Value.Debug("nativeSource input already set");
                return;
            }

            Logger.Value.Debug("nativeSource change input ...");

            // A started source must be stopped before its input changes and restarted afterwards.
            // A stopped source only records the new input.
            if (nativeSource.State == MediaSourceState.Started)
            {
                await nativeSource.Stop().AsTask();

                Logger.Value.Debug("stopped current source");

                nativeSource.Input = input;
                await nativeSource.Start().AsTask();

                Logger.Value.Debug("started new source");
            }
            else
            {
                nativeSource.Input = input;
            }

            Logger.Value.Debug("nativeSource input changed");

            // Updated only after the input was actually set; the early returns leave it unchanged.
            IsFrontFacing = isFrontFacing;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Undoes SetupCameraEvents and clears all external handlers before Destroy, so no events
        /// fire into subscribers during teardown.
        /// </summary>
        public void Dispose()
        {
            OnVideoStarted -= VideoStarted;
            OnVideoStopped -= VideoStopped;
            OnVideoSize -= LocalVideoSizeChanged;

            StreamSizeChanged = null;
            AudioMutedChanged = null;
            VideoPlayingChanged = null;

            Destroy();

            isInitialized = false;
        }

        #endregion
        

        #region ICaptureable

        /// <summary>
        /// Converts the track's current frame. At orientation 90 or 270, width and height are
        /// swapped, so 640x480 becomes 480x640 before the setter scales it.
        /// </summary>
        public async Task<Frame> CaptureFrame()
        {
            var converter = new MediaFrameConverter(VideoTrack);

            var frame = await converter.Convert();

            LastKnownStreamSize = (frame.Orientation == 90 || frame.Orientation == 270)
                ? new Size(frame.Size.Height, frame.Size.Width)
                : new Size(frame.Size.Width, frame.Size.Height);

            return frame;
        }

        #endregion

        #region ImageConverter

        /// <summary>
        /// Uses the same scale the LastKnownStreamSize setter applies, 1.0 with no ImageConverter.
        /// </summary>
        public double ScalingFactor
        {
            get
            {
                var converter = ActiveVideoConverter as ImageConverter;
                return converter == null ? 1.0 : converter.Scale;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Counts the video source's inputs once; SwitchCameraDevice depends on this count.
        /// </summary>
        public async Task InitializeMedia()
        {
            if (isInitialized)
                return;

            var inputs = await VideoTrack.Source.GetInputs().AsTask();
            CameraCount = inputs.Length;

            isInitialized = true;
        }

        private void SetupCameraEvents()
        {
            OnVideoStarted += VideoStarted;
            OnVideoStopped += VideoStopped;
            OnVideoSize += LocalVideoSizeChanged;
        }
        
        private void VideoStopped()
        {
            Logger.Value.Info("Camera stream stopped");
            IsVideoPlaying = false;
            VideoPlayingChanged?.Invoke(this, false);
        }

        private void VideoStarted()
        {
            Logger.Value.Info("Camera stream started");
            IsVideoPlaying = true;
            VideoPlayingChanged?.Invoke(this, true);
        }

        private void LocalVideoSizeChanged(FM.IceLink.Size size)
        {
            // Uses the current activity's orientation: in portrait, 1280x720 is stored as
            // 720x1280.
            LastKnownStreamSize = CrossCurrentActivity.Current.Activity.Resources.Configuration.Orientation ==
                                  Android.Content.Res.Orientation.Portrait
                ? new Size(size.Height, size.Width)
                : new Size(size.Width, size.Height);
        }

        /// <summary>
        /// Changes the input and starts audio on the UI thread. Any failure shows an error dialog
        /// instead of propagating, and the finally block always completes the task so the caller
        /// never hangs.
        /// </summary>
        private async Task TryChangeAudioSource(SourceInput input)
        {
            var tcs = new TaskCompletionSource<bool>();

            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    try
                    {
                        await ChangeAudioSourceInput(input).AsTask();
                        await StartAudioInput();

                        // StartAudioInput returns early on a source that is already running, so an
                        // existing mute would remain; this unmutes explicitly in that case.
                        if (AudioSource.Muted)
                        {
                            AudioSource.Muted = false;
                            AudioMutedChanged?.Invoke(this, false);
                        }
                    }
                    catch (Exception)
                    {
                        await SimpleIoc.Default.GetInstance<IDialogService>().ShowError(AppResources.AudioError);
                    }
                }
                finally
                {
                    tcs.TrySetResult(true);
                }
            });

            await tcs.Task;
        }

        #endregion
    }
}
