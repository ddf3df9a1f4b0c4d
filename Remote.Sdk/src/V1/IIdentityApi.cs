/*
 * Declares the identity service's account calls as a Refit interface. Password change and account
 * creation post their view models as the body, while a password reset request puts the email
 * address into the route.
 */
using System.Threading;
using System.Threading.Tasks;
using Refit;
using Remote.Sdk.Models;

namespace Remote.Sdk.V1
{
    public interface IIdentityApi
    {
        [Post("/api/0.1/accounts/changePassword")]
        Task ChangePassword([Body] ChangePasswordViewModel model,
            CancellationToken cancellationToken = default(CancellationToken));

        [Post("/api/0.1/accounts")]
        Task<string> CreateAccount([Body] RegisterViewModel registerViewModel,
            CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/accounts/password/reset/{email}")]
        Task RequestChangePassword(string email, CancellationToken cancellationToken = default(CancellationToken));
    }
}
