/*
 * Transfer states of a message file, with NotDownloaded as the default.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public enum MessageFileModelState
    {
        NotDownloaded,
        Downloading,
        Downloaded,
        Uploading
    }
}
