/*
 * Mutable carrier pairing an IsBigVideo flag with a VideoSize value.
 */
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    public class VideoPositionChangedMessage
    {
        public bool IsBigVideo { get; set; }
        public VideoSize VideoSize { get; set; }
    }
}
