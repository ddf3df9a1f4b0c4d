namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    /// <summary>
    /// Sent when an image or video preview is closed without sending; carries no data.
    /// </summary>
    public class MediaPreviewDismissedMessage
    {
    }
}
