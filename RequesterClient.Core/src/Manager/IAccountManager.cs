using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using System;
using System.Threading;
using System.Threading.Tasks;
using TeleService.Shared.Permissions;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    // Stores state of the logged user
    public interface IAccountManager
    {
        /// <summary>
        /// Holds the id of the user currently logged in.
        /// WARNING: This value might not be loaded and set. Handling this
        /// value should be avoided unless executed from a LoginState.LoggedIn state. This value might be
        /// changed by GetUserId() and can be set to null on login / logout
        /// </summary>
        Guid CachedUserId { get; }

        /// <summary>
        /// Current user ID. Shorthand for "(await GetCachedAccountModel())?.Id ?? Guid.Empty"
        /// </summary>
        Task<Guid> GetUserId();

        /// <summary>
        /// Current user type as reported by the last server response
        /// </summary>
        UserType UserType { get; }

        /// <summary>
        /// Loads the account model from the cache or server. In case of a server call the
        /// account will be updated and written to database.
        /// </summary>
        /// <returns>The account model if available, else a default one.</returns>
        Task<AccountModel> GetCachedAccountModel();

        /// <summary>
        /// Removes the account model from cache.
        /// </summary>
        Task ResetAccountModel();

        /// <summary>
        /// Loads the account model from the server and overwrites the local cache.
        /// In case of a server error a default model is returned. This call is cancellable via the passed in cancellation token parameter.
        /// </summary>
        /// <returns>The account model if available, else a default one.</returns>
        Task<AccountModel> RequestAccountData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the user data
        /// </summary>
        Task UpdateUserData();

        /// <summary>
        /// Sends and updates the NotificationToken
        /// </summary>
        Task UpdateStatusMessage(CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the user data and sends it to the server
        /// This call is cancellable via the passed in cancellation token parameter.
        /// WARNING: This may log the user out in case of a server error.
        /// </summary>
        /// <param name="transferModel">The new account data</param>
        Task UpdateAccountData(AccountModel transferModel,
                               CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the profile image and sends it to the server
        /// This call is cancellable via the passed in cancellation token parameter.
        /// </summary>
        /// <param name="profileImagePath">The path of the profile image which should be uploaded.</param>
        Task UpdateProfileImage(string profileImagePath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the status
        /// </summary>
        /// <param name="status"></param>
        Task UpdateStatus(UserStatus status);

        /// <summary>
        /// Fired when the account model is updated. The <see cref="AccountModel.Id"/> property is constant.
        /// </summary>
        event EventHandler<AccountModel> AccountModelUpdated;

        /// <summary>
        /// Returns true if the current user has the specific permission.
        /// </summary>
        bool HasPermission(Permission permission);
    }
}
