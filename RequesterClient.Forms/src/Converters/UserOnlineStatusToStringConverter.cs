/*
 * Maps a boxed user status to a localized label, implementing IValueConverter directly. Null or
 * non-status values read as away. Available and both call states have their own texts, and
 * anything else also reads as away.
 */
using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using TeleService.Shared.Types;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class UserOnlineStatusToStringConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value == null || !(value is UserStatus))
                return AppResources.OnlineStatusAway;

            switch ((UserStatus)value) {
                case UserStatus.Available: return AppResources.OnlineStatusAvailable;
                case UserStatus.InAudioCall:
                case UserStatus.InRemoteCall:
                    return AppResources.OnlineStatusInCall;
                default: return AppResources.OnlineStatusAway;
            }
        }

        /// <summary>
        /// The conversion is one-way: converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
