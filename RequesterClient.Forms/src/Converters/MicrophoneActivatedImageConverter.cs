/*
 * Chooses the microphone icon for a bound flag: true gives the mic-on icon and false the mic-off
 * icon.
 */
using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class MicrophoneActivatedImageConverter : GenericValueConverter<bool,string> {
        public override string Convert(bool value, object parameter, CultureInfo culture) => value
            ? ImageResources.IconCallMicOn
            : ImageResources.IconCallMicOff;
    }
}
