using Remote.Sdk.Models;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Provides means for interacting with api via http client. (Login/Logout are !not! included!)
    /// </summary>
    public interface IIdentityService : IService
    {
        /// <summary>
        /// Registers a new account from the supplied registration data.
        /// </summary>
        Task CreateAccount(RegisterViewModel registrationInfo, CancellationToken cancellationToken);

        /// <summary>
        /// Invite variant; returns a string result from the server.
        /// </summary>
        Task<string> CreateAccountByInvite(RegisterViewModel registrationInfo, CancellationToken cancellationToken);

        Task ChangePassword(ChangePasswordViewModel passwordInfo, CancellationToken cancellationToken);

        /// <summary>
        /// Starts a reset for the given email; the user finishes it outside the app.
        /// </summary>
        Task ResetPassword(string email, CancellationToken cancellationToken);
    }
}
