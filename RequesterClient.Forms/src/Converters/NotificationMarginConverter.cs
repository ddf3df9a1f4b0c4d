/*
 * Builds the margin for content below a notification bar: 44 is added to the top when the flag is
 * true, on top of an optional offset.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class NotificationMarginConverter : GenericValueConverter<bool, Thickness> {
        static readonly ThicknessTypeConverter ThicknessFromStringConverter = new ThicknessTypeConverter();
        public override Thickness Convert(bool value, object parameter, CultureInfo culture) {
            try {
                var offset = new Thickness(0, 0, 0, 0);
                if (parameter is string strOffset) {
                   // A string parameter is parsed as a Thickness; for example "10,0" with true
                   // gives left 10, top 44, right 10 and bottom 0.
                   offset = (Thickness)ThicknessFromStringConverter.ConvertFromInvariantString(strOffset);
                }
                offset.Top += value ? 44 : 0;
                return offset;
            } catch (Exception) {
                // An unparsable parameter gives a zero margin, without the 44 offset.
                return new Thickness(0, 0, 0, 0);
            }
        }
    }
}
