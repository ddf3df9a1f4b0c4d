using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Common.Exception
{
    /// <summary>
    /// The token endpoint reported the account as locked out. The message is shown to the user.
    /// </summary>
    public class LockedOutException : System.Exception
    {
        public LockedOutException(System.Exception innerException) : base(AppResources.LockedOutErrorMessage, innerException)
        {
        }
    }
}
