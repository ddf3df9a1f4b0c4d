/*
 * Builds the local IceLink media for Android. Video comes from an AR-capable camera preview,
 * passes through a YUV image converter and is encoded as VP8 or VP9. Audio is captured with
 * AudioRecord and Opus-encoded using the shared audio config. No local view sink is created; the
 * preview view itself is exposed through CameraView.
 */
namespace SelmeVex.TeleService.RequesterClient.IceLink
{
  using FM.IceLink;
  using SelmeVex.TeleService.RequesterClient.Droid.Ar;
  using Android.Content;
  using Android.Widget;
  using FM.IceLink.Android;
  using Plugin.CurrentActivity;
  using Matroska = FM.IceLink.Matroska;
  using Yuv = FM.IceLink.Yuv;
  using Vp8 = FM.IceLink.Vp8;
  using Vp9 = FM.IceLink.Vp9;
  using Opus = FM.IceLink.Opus;

  public class LocalMedia : RtcLocalMedia<FrameLayout>
  {
    private HybridArCameraPreview hybridCameraPreview;
    protected Context Context { get; }

    /// <summary>
    /// Uses the shared video config unless it is zero, in which case it falls back to 640x480 at 25
    /// fps. Field initialisers run before the base constructor, so this value is set before any
    /// media is built.
    /// </summary>
    readonly VideoConfig cameraConfiguration = Core.Common.VideoConfig.Current.IsZero ?
                                                  new VideoConfig(640, 480, 25) :
                                                  new VideoConfig(Core.Common.VideoConfig.Current.Size.Width, Core.Common.VideoConfig.Current.Size.Height, Core.Common.VideoConfig.Current.FrameRate);

    public LocalMedia(Context context, bool disableAudio, bool disableVideo, AecContext aecContext)
      : base(disableAudio, disableVideo, aecContext)
    {
      Context = context;

      // Initialize runs only after Context is assigned, because the audio source factory uses it.
      Initialize();
    }

    protected override VideoSource CreateVideoSource()
    {
      // Prefers the current activity as the preview's context and falls back to the constructor's
      // Context when none is tracked. CameraView stays null until this runs.
      hybridCameraPreview = new HybridArCameraPreview(CrossCurrentActivity.Current.Activity ?? Context);
      return new ARCoreCameraSource(hybridCameraPreview, cameraConfiguration);
    }

    /// <inheritdoc />
    protected override ViewSink<FrameLayout> CreateViewSink()
    {
      return null;
    }

    public Android.Views.View CameraView => hybridCameraPreview;

    protected override VideoPipe CreateImageConverter(VideoFormat outputFormat)
    {
      return new Yuv.ImageConverter(outputFormat);
    }

    /// <inheritdoc />
    protected override VideoSink CreateVideoRecorder(VideoFormat inputFormat)
    {
      // Recordings are named from the media Id and the lower-cased format name, for example
      // "{Id}-local-video-vp8.mkv" for a VP8 format.
      return new Matroska.VideoSink($"{Id}-local-video-{inputFormat.Name.ToLower()}.mkv");
    }

    protected override VideoEncoder CreateVp8Encoder()
    {
      return new Vp8.Encoder();
    }

    protected override VideoEncoder CreateVp9Encoder()
    {
      return new Vp9.Encoder();
    }

    protected override VideoEncoder CreateH264Encoder()
    {
      return null;
    }

    protected override AudioSink CreateAudioRecorder(AudioFormat inputFormat)
    {
      return new Matroska.AudioSink($"{Id}-local-audio-{inputFormat.Name.ToLower()}.mkv");
    }

    protected override AudioSource CreateAudioSource(AudioConfig config)
    {
      return new AudioRecordSource(Context, config);
    }

    protected override AudioEncoder CreateOpusEncoder(AudioConfig config)
    {
      return new Opus.Encoder(config)
      {
        TargetBitrate = Core.Common.AudioConfig.Current.EncoderBitrate,
        DisableFec = Core.Common.AudioConfig.Current.DisableFec,
        PercentLossToTriggerFEC = Core.Common.AudioConfig.Current.FecThreshold
      };
    }
  }
}
