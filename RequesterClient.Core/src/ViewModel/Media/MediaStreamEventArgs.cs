/*
 * Delegate for media events, carrying a media source string and MediaType.
 */
using SelmeVex.TeleService.RequesterClient.Core.Common;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media
{
    public delegate void MediaEventHandler(object sender, string mediaSource, MediaType mediaType);
}
