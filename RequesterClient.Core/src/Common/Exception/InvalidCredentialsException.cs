using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Common.Exception
{
    /// <summary>
    /// The stored or entered credentials were refused or are missing.
    /// </summary>
    public class InvalidCredentialsException : System.Exception
    {
        public InvalidCredentialsException(string message) : base(message)
        {
        }

        /// <summary>
        /// Used when the token endpoint rejects the login; the message is the user-facing
        /// invalid-credentials text, which the login page shows.
        /// </summary>
        public InvalidCredentialsException(System.Exception innerException) : base(AppResources.InvalidCredentialsError, innerException)
        {
        }
    }
}
