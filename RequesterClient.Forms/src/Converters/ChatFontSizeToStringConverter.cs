/*
 * Turns a chat font size setting into its localized option title from the app resources, so a
 * settings list can show the size as text.
 */
using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class ChatFontSizeToStringConverter : GenericValueConverter<ChatFontSize, string>
    {
        public override string Convert(ChatFontSize value, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                case ChatFontSize.Small:
                    return AppResources.ChatFontSizeSmallSettingsOptionTitle;

                case ChatFontSize.Medium:
                    return AppResources.ChatFontSizeMediumSettingsOptionTitle;

                case ChatFontSize.Large:
                    return AppResources.ChatFontSizeLargeSettingsOptionTitle;
            }

            // Any value outside the three handled cases, such as an undefined integer cast to the
            // enum, yields an empty string rather than throwing.
            return string.Empty;
        }
    }
}
