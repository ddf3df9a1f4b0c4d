namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    /// <summary>
    /// Sent by the app when it returns to the foreground; carries no data.
    /// </summary>
    public class AppDidEnterForegroundMessage
    {
    }
}
