/*
 * Configures echo cancellation for IceLink audio on Android. The processor assumes 48 kHz stereo
 * playback and an echo delay equal to the playback sink's buffer delay plus the record source's,
 * and mixed output plays through AudioTrack.
 */
namespace SelmeVex.TeleService.RequesterClient.IceLink
{
  using FM.IceLink.AudioProcessing;
  using FM.IceLink.Android;
  using FM.IceLink;

  public class AecContext : FM.IceLink.AecContext
  {
    protected override AecPipe CreateProcessor()
    {
      AudioConfig playbackConfig = new AudioConfig(48000, 2);
      return new AecProcessor(playbackConfig,
                              AudioTrackSink.getBufferDelay(playbackConfig)
                              + AudioRecordSource.getBufferDelay(playbackConfig));
    }

    protected override AudioSink CreateOutputMixerSink(AudioConfig config)
    {
      return new AudioTrackSink(config);
    }
  }
}
