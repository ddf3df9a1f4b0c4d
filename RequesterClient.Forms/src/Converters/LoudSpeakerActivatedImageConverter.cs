/*
 * Maps the audio output route to an icon resource name. Headphones get the headphones icon, the
 * headset-mic route gets the loudspeaker-on icon and the speaker route gets the speaker-on icon.
 * Any other value shows the speaker-off icon.
 */
using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class LoudspeakerActivatedImageConverter: GenericValueConverter<AudioOutputType,string> {
        public override string Convert(AudioOutputType value, object parameter, CultureInfo culture) {
            switch (value) {
                case AudioOutputType.Headphones:
                    return ImageResources.IconCallHeadphones;
                case AudioOutputType.HeadsetMic:
                    return ImageResources.IconCallLoudSpeakerOn;
                case AudioOutputType.Speaker:
                    return ImageResources.IconCallSpeakerOn;
                default: return ImageResources.IconCallSpeakerOff;
            }
        }
    }
}
