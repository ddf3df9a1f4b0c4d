/*
 * Maps the device pairing state to its status text. Paired and connection-lost states each have
 * their own message. Any other state falls back to the instructions for pairing a device.
 */
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class PairingStateToTextConverter : GenericValueConverter<DevicePairingState, string> {
        public override string Convert(DevicePairingState value, object parameter, CultureInfo culture) {
            switch (value) {
                case DevicePairingState.Paired:
                    return AppResources.DevicePairedMessage;
                case DevicePairingState.ConnectionLost:
                    return AppResources.DeviceConnectionLostPopupMessage;
                default:
                    return AppResources.NoDevicePairedInstructions;
            }
        }
    }
}
