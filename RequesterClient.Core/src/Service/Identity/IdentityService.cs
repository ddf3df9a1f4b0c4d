/*
 * Calls the identity API under the base address from ApiConfigurationManager.IdentityServiceUrl to
 * create accounts, reset passwords and change passwords. It uses two call paths. CreateAccount and
 * ResetPassword build a short-lived API client over their own HTTP client. CreateAccountByInvite
 * and ChangePassword go through the inherited ServiceClient, wrapped in ExecuteSafeAsync.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Remote.Sdk.Models;
using Remote.Sdk.V1;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using IIdentityApi = Remote.Sdk.V1.IIdentityApi;

namespace SelmeVex.TeleService.RequesterClient.Core.Service.Identity
{
    public class IdentityService : BaseService<IIdentityApi>, IIdentityService, IService
    {
        protected override string BaseUrl => ApiConfigurationManager.IdentityServiceUrl;

        public IdentityService(ILogger logger, IConnectivity connectivity, IHttpManager httpManager)
            : base(logger, connectivity, httpManager)
        {
        }

        public async Task CreateAccount(RegisterViewModel registrationInfo, CancellationToken cancellationToken)
        {
            // The HTTP client is created for this call only and disposed when the using block
            // ends. The await inside the block keeps it alive until the request has completed.
            using (var httpClient = HttpManager.CreateSecureHttpClient(false))
            {
                var client = CreateClient(httpClient);
                await client.CreateAccount(registrationInfo, cancellationToken);
            }
        }

        public async Task ResetPassword(string email, CancellationToken cancellationToken)
        {
            using (var httpClient = HttpManager.CreateSecureHttpClient(false))
            {
                var client = CreateClient(httpClient);
                await client.RequestChangePassword(email, cancellationToken);
            }
        }

        /// <summary>
        /// Returns the string result of the API's CreateAccount call. Unlike CreateAccount above,
        /// it uses the shared ServiceClient rather than a per-call HTTP client.
        /// </summary>
        public Task<string> CreateAccountByInvite(RegisterViewModel registrationInfo, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.CreateAccount(registrationInfo, cancellationToken));
        }

        public async Task ChangePassword(ChangePasswordViewModel passwordInfo, CancellationToken cancellationToken)
        {
            await ExecuteSafeAsync(() => ServiceClient.ChangePassword(passwordInfo, cancellationToken));
        }
    }
}
