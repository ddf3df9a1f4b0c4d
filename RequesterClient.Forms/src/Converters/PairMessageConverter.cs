/*
 * Picks the pairing prompt: true gives the scan-pairing-code message and false the
 * no-device-paired message.
 */
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class PairMessageConverter: GenericValueConverter<bool,string> {
        public override string Convert(bool value, object parameter, CultureInfo culture) =>
            value ? AppResources.ScanPairingCodeMessage : AppResources.NoDevicePairedMessage;
    }
}
