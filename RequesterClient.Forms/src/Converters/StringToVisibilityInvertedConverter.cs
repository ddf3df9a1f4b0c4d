/*
 * Inverse check: true for null or empty text, so whitespace-only text counts as present.
 */
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class StringToVisibilityInvertedConverter : GenericValueConverter<string, bool> {
        public override bool Convert(string value, object parameter, CultureInfo culture) => string.IsNullOrEmpty(value);
    }
}
