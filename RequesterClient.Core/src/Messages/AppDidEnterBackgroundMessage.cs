namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    /// <summary>
    /// Sent by the app when it goes to the background; carries no data.
    /// </summary>
    public class AppDidEnterBackgroundMessage
    {
    }
}
