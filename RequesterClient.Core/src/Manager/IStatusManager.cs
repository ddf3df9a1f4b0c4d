using System.Threading.Tasks;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Holds the login state and the user status.
    /// </summary>
    public interface IStatusManager
    {
        /// <summary>
        /// Login state, changed on login and logout.
        /// </summary>
        LoginState LoginState { get; set; }

        /// <summary>
        /// Called when a user logs out.
        /// </summary>
        void OnLogout();

        /// <summary>
        /// Called when a user logs in.
        /// </summary>
        void OnLogin();

        /// <summary>
        /// Sets the users active status.
        /// </summary>
        Task SetManualUserStatus(UserStatus status);

        /// <summary>
        /// Retrieves the current user status, on first time from the backend, then from the internally cached value
        /// </summary>
        Task<UserStatus> GetCurrentUserStatus();
    }
}
