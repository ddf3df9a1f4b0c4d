using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Keeps the app badge in step with unread messages.
    /// </summary>
    public interface IAppBadgeManager
    {
        /// <summary>
        /// Gets the amount of unread messages from the server
        /// </summary>
        Task RefreshIncidentBadgeCount();

        /// <summary>
        /// Sets the badge back so no unread count is shown.
        /// </summary>
        void ClearBadge();
    }
}
