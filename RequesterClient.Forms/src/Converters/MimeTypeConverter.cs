/*
 * Returns a MIME type's subtype after the last slash, e.g. "image/png" gives "png". Null stays
 * null, and text without a slash is returned whole.
 */
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class MimeTypeConverter: GenericValueConverter<string, string> {
        public override string Convert(string value, object parameter, CultureInfo culture) => value?.Substring(value.LastIndexOf('/') + 1);
    }
}
