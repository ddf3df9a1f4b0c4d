using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    /// <summary>
    ///     Converter to return the right notification bar color. It is used both as
    ///     backgroundColor and also as the color of the lost connection banner text
    /// </summary>
    public class NotificationBarColorConverter : GenericValueConverter<Notification, string> {
        /// <summary>
        /// Returns a hex colour string, because the same value drives both the bar background and
        /// the banner text. Lost internet uses a fixed dark grey, open-settings uses the brand
        /// colour, and everything else uses the standard bar colour.
        /// </summary>
        public override string Convert(Notification value, object parameter, CultureInfo culture) {
            if (value is LocalAppNotification localNotification)
                switch (localNotification.Type) {
                    case LocalAppNotificationType.LostInternetConnection:
                        return "#3d3d3d";
                    case LocalAppNotificationType.NotificationOpenSettings:
                        return ColorStrings.BrandPrimaryColor;
                }

            return ColorStrings.NotificationBarColor;
        }
    }
}
