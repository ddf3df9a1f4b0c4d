/*
 * Builds the remote IceLink media for Android. Incoming video is decoded from VP8 or VP9 and drawn
 * by an OpenGL view sink, and audio is decoded from Opus, PCMU or PCMA and played through
 * AudioTrack. Recorders write Matroska files named after the media Id and the format.
 */
namespace SelmeVex.TeleService.RequesterClient.IceLink
{
  using FM.IceLink;
  using Android.Content;
  using Android.Widget;
  using FM.IceLink.Android;
  using Matroska = FM.IceLink.Matroska;
  using Opus = FM.IceLink.Opus;
  using Yuv = FM.IceLink.Yuv;
  using Vp8 = FM.IceLink.Vp8;
  using Vp9 = FM.IceLink.Vp9;
  using Pcma = FM.IceLink.Pcma;
  using Pcmu = FM.IceLink.Pcmu;

  public class RemoteMedia : RtcRemoteMedia<FrameLayout>
  {
    private readonly Context context;

    public RemoteMedia(Context context, bool disableAudio, bool disableVideo, AecContext aecContext)
      : base(disableAudio, disableVideo, aecContext)
    {
      // Stored before Initialize runs, because the view sink factory uses this context.
      this.context = context;

      Initialize();
    }

    /// <inheritdoc />
    protected override AudioSink CreateAudioRecorder(AudioFormat inputFormat)
    {
      return new Matroska.AudioSink($"{Id}-remote-audio-{inputFormat.Name.ToLower()}.mkv");
    }

    /// <inheritdoc />
    protected override AudioSink CreateAudioSink(AudioConfig config)
    {
      return new AudioTrackSink(config);
    }

    /// <inheritdoc />
    protected override AudioDecoder CreateOpusDecoder(AudioConfig config)
    {
      // Packet loss concealment is switched on or off by the shared audio config.
      return new Opus.Decoder(config)
      {
        DisablePlc = Core.Common.AudioConfig.Current.DisablePlc
      };
    }

    protected override VideoDecoder CreateH264Decoder()
    {
      // No H.264 decoder is created, so video decoding here relies on VP8 and VP9.
      return null;
    }

    protected override VideoPipe CreateImageConverter(VideoFormat outputFormat)
    {
      return new Yuv.ImageConverter(outputFormat);
    }

    protected override VideoSink CreateVideoRecorder(VideoFormat inputFormat)
    {
      return new Matroska.VideoSink($"{Id}-remote-video-{inputFormat.Name.ToLower()}.mkv");
    }

    protected override ViewSink<FrameLayout> CreateViewSink()
    {
      // LayoutScale.Contain fits the whole remote frame inside the view and letterboxes it where
      // the aspect ratios differ.
      return new OpenGLSink(context, LayoutScale.Contain);
    }

    protected override VideoDecoder CreateVp8Decoder()
    {
      return new Vp8.Decoder();
    }

    protected override VideoDecoder CreateVp9Decoder()
    {
      return new Vp9.Decoder();
    }

    protected override AudioDecoder CreatePcmuDecoder(AudioConfig config)
    {
      return new Pcmu.Decoder(config);
    }

    protected override AudioDecoder CreatePcmaDecoder(AudioConfig config)
    {
      return new Pcma.Decoder(config);
    }
  }
}
