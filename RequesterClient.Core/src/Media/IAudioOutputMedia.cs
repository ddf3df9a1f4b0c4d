/*
 * Exposes the audio route as AudioOutputType flags, a settable loudspeaker switch and headset
 * detection.
 */
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public interface IAudioOutputMedia
    {
        AudioOutputType AudioOutputType { get; }

        bool IsLoudspeakerOn { get; set; }
        bool IsHeadsetPluggedIn { get; }

        event EventHandler<MediaDevice> AudioRouteChanged;
    }
}
