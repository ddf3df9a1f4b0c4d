/*
 * Wraps the bound text in a styled span for a web view, with 20-unit side margins and a platform
 * font; null becomes an empty span.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class StringToHtmlSourceConverter : GenericValueConverter<string, HtmlWebViewSource> {
        public override HtmlWebViewSource Convert(string value, object parameter, CultureInfo culture) {
            if (value == null)
                value = string.Empty;

            // The value is concatenated unescaped, so tags inside it render as HTML rather than as
            // text.
            var htmlSrc = "<span style=\"display: block; font-family: " + GetSystemFont() +
                          "; font-size: 15; margin-left: 20px; margin-right: 20px\">" +
                          value +
                          "</span>";

            var htmlWebViewSource = new HtmlWebViewSource { Html = htmlSrc };
            return htmlWebViewSource;
        }

        /// <summary>
        /// Uses the system font alias on iOS and Roboto on Android, and Arial everywhere else, UWP
        /// included.
        /// </summary>
        private string GetSystemFont() {
            switch (Device.RuntimePlatform) {
                case Device.iOS: return "-apple-system";
                case Device.Android: return "Roboto";
                case Device.UWP: return "Arial";
                default: return "Arial";
            }
        }
    }
}
