/*
 * Exception type for a 429 reply, carrying a fixed English message rather than an AppResources
 * text.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Common.Exception
{
    /// <summary>
    /// The server answered 429.
    /// </summary>
    public class TooManyRequestsException : System.Exception
    {
        /// <summary>
        /// Takes no inner exception, so the underlying error is not attached.
        /// </summary>
        public TooManyRequestsException() : base("Too many requests.")
        {
        }
    }
}
