namespace SelmeVex.TeleService.RequesterClient.Core.Common.Exception
{
    /// <summary>
    /// The installed version is below the server's minimum. Callers only stop their flow; the
    /// update itself is handled by the app version controller before this is thrown.
    /// </summary>
    public class AppUpdateRequiredException : System.Exception
    {
        public AppUpdateRequiredException() : base("An app update is required.")
        {
        }
    }
}
