/*
 * Selects the QR button title from the pairing state. Paired and connection-lost states get the
 * short title, and every other state gets the full title.
 */
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class PairingStateToQRButtonTitleConverter : GenericValueConverter<DevicePairingState, string> {
        public override string Convert(DevicePairingState value, object parameter, CultureInfo culture) =>
            value == DevicePairingState.Paired || value == DevicePairingState.ConnectionLost
                ? AppResources.GenerateQRCodeShortButtonTitle
                : AppResources.GenerateQRCodeButtonTitle;
    }
}
