/*
 * Returns the technician label for EndUser and the expert label for EndExpert. Every other type
 * gives an empty string, so the label shows nothing.
 */
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class UserRoleToStringConverter : GenericValueConverter<UserType, string> {
        public override string Convert(UserType value, object parameter, CultureInfo culture) {
            switch (value) {
                case UserType.EndUser: return AppResources.UserPositionTechnician;
                case UserType.EndExpert: return AppResources.UserPositionExpert;
                default: return string.Empty;
            }
        }
    }
}
