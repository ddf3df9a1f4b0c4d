using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Common.Exception
{
    /// <summary>
    /// The server answered 404. The message is shown to the user as is.
    /// </summary>
    public class NotFoundException : System.Exception
    {
        public NotFoundException() : base(AppResources.NotFoundErrorMessage)
        {
        }
    }
}
