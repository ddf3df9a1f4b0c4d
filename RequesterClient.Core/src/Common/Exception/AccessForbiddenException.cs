using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Common.Exception
{
    /// <summary>
    /// The server answered 403, or the account may not use this app. The message is shown to the
    /// user as is.
    /// </summary>
    public class AccessForbiddenException : System.Exception
    {
        public AccessForbiddenException() : base(AppResources.AccessForbiddenErrorMessage)
        {
        }
    }
}
