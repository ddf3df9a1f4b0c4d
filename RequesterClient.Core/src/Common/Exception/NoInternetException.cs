namespace SelmeVex.TeleService.RequesterClient.Core.Common.Exception
{
    /// <summary>
    /// Thrown before a request when the device is offline.
    /// </summary>
    public class NoInternetException : System.Exception
    {
        public NoInternetException(string message) : base(message)
        {
        }
    }
}
