/*
 * Mutable carrier pairing an IsLocal flag with a Size value.
 */
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    public class VideoSizeChangedMessage
    {
        public bool IsLocal { get; set; }
        public Size VideoSize { get; set; }
    }
}
