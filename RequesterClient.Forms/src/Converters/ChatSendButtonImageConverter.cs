/*
 * Selects the chat send button image from a boolean: true gives the active send icon and false the
 * inactive one.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using System;
using System.Globalization;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class ChatSendButtonImageConverter : GenericValueConverter<bool, string>
    {
        public override string Convert(bool value, object parameter, CultureInfo culture)
        {
            var result = (bool)value
                ? ImageResources.IconChatSendActive
                : ImageResources.IconChatSendInactive;

            return result;
        }
    }
}
