/*
 * Uppercases bound text using the current culture's rules; null or empty input becomes an empty
 * string.
 */
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class TextUpperCaseConverter: GenericValueConverter<string, string> {
        public override string Convert(string value, object parameter, CultureInfo culture) {
            if (!string.IsNullOrEmpty(value)) {
                return value.ToUpper();
            }
            
            return string.Empty;
        }

        /// <summary>
        /// The conversion is one-way: converting back throws NotImplementedException.
        /// </summary>
        public override string ConvertBack(string value, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
