namespace SelmeVex.TeleService.RequesterClient.Core.Common.Exception
{
    /// <summary>
    /// The token endpoint requires the user to reset the password before logging in again.
    /// </summary>
    public class PasswordResetRequiredException : System.Exception
    {
        public PasswordResetRequiredException(System.Exception innerException) : base("A password reset is required.", innerException)
        {
        }
    }
}
