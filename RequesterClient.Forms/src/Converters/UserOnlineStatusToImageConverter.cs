/*
 * Chooses a presence icon for a user status. Every user shows as away while the network manager
 * reports no connection.
 */
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using TeleService.Shared.Types;
using GalaSoft.MvvmLight.Ioc;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class UserOnlineStatusToImageConverter : GenericValueConverter<UserStatus, string> {
        /// <summary>
        /// Taken from SimpleIoc on the first conversion unless it was assigned before.
        /// </summary>
        public INetworkManager NetworkManager { get; set; }

        public override string Convert(UserStatus value, object parameter, CultureInfo culture) {
            if (NetworkManager == null)
                NetworkManager = SimpleIoc.Default.GetInstance<INetworkManager>();

            if (!NetworkManager.IsConnected)
                return ImageResources.IconStatusAway;

            // Away and Idle share the away icon and Available shows online. Both call states show
            // in-call, and any other status shows do-not-disturb.
            switch (value) {
                case UserStatus.Away:
                case UserStatus.Idle:
                    return ImageResources.IconStatusAway;
                case UserStatus.Available: return ImageResources.IconStatusOnline;
                case UserStatus.InAudioCall:
                case UserStatus.InRemoteCall: return ImageResources.IconStatusInCall;
                default: return ImageResources.IconStatusDoNotDisturb;
            }
        }
    }
}
