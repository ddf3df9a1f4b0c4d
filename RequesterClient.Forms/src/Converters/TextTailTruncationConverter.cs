/*
 * Cuts text longer than the limit and appends "...". The limit is the parameter, or 20 when it
 * isn't an integer. For example, with a limit of 5, "Hello world" becomes "Hello...".
 */
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class TextTailTruncationConverter: GenericValueConverter<string, string> {
        public override string Convert(string value, object parameter, CultureInfo culture) {
            if (!int.TryParse(parameter?.ToString(), out var truncationLength)) truncationLength = 20;

            if (string.IsNullOrEmpty(value) || value.Length <= truncationLength) return value;

            return value.Substring(0, truncationLength).Trim() + "...";
        }
    }
}
