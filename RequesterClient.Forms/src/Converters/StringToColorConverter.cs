/*
 * Parses a hex color string with Color.FromHex; null or empty text gives transparent.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class StringToColorConverter : GenericValueConverter<string, Color> {
        public override Color Convert(string value, object parameter, CultureInfo culture) => !string.IsNullOrEmpty(value)
            ? Color.FromHex(value)
            : Color.Transparent;
    }
}
