/*
 * Shows a message's upload indicator only while its file is in the Uploading state. Every other
 * state hides it.
 */
using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    public class ChatMessageIndicatorVisibilityConverter : GenericValueConverter<MessageFileModelState, bool>
    {
        public override bool Convert(MessageFileModelState value, object parameter, CultureInfo culture)
        {
            return value == MessageFileModelState.Uploading;
        }
    }
}
