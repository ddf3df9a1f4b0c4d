/*
 * True only when the text is neither null nor empty; whitespace counts as text.
 */
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class StringToVisibilityConverter : GenericValueConverter<string, bool> {
        public override bool Convert(string value, object parameter, CultureInfo culture) => !string.IsNullOrEmpty(value);
    }
}
