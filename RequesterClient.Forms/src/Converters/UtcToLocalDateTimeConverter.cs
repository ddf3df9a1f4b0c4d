/*
 * Shows a UTC timestamp as a local short time in the binding culture's format; a non-DateTime
 * value gives an empty string.
 */
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class UtcToLocalDateTimeConverter: GenericValueConverter<object,string> {
        public override string Convert(object value, object parameter, CultureInfo culture) {
            if (value == null || !(value is DateTime))
                return string.Empty;

            // SpecifyKind only relabels the value as UTC without shifting it, so ToLocalTime
            // applies the device's offset exactly once.
            var timeUtc = DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
            var localTime = timeUtc.ToLocalTime();

            return localTime.ToString(culture.DateTimeFormat.ShortTimePattern);
        }
    }
}
