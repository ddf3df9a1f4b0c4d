using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using Plugin.Connectivity.Abstractions;

namespace SelmeVex.TeleService.RequesterClient.Core.Extensions
{
    public static class ConnectivityExtensions
    {
        /// <summary>
        /// HealthCheck-Endpoint which can be used by this client to check the reachability of the backend
        /// </summary>
        public const string BusinessServiceRequestEndpoint = "/api/0.1/configuration/minappversion";

        public static async Task<bool> TryReachRemoteUrl(this IConnectivity connectivity, Uri uri, int msTimeout, ILogger logger = null, bool retry = true)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            try
            {
                using var httpClient = SimpleIoc.Default.GetInstance<IHttpManager>().CreateSecureHttpClient();
                // Starts the timeout just before the request, so creating the client does not eat
                // into it.
                cancellationTokenSource.CancelAfter(msTimeout);
                HttpResponseMessage response;
                try
                {
                    response = await httpClient.GetAsync(uri, cancellationTokenSource.Token);
                }
                catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    // .NET reports the proxy's 407 to an https tunnel on the exception, without a response
                    response = new HttpResponseMessage(HttpStatusCode.ProxyAuthenticationRequired);
                }
                // A 407 prompts the user for proxy credentials and then tries once more; because
                // retry is false on the second call, there is at most one prompt per check.
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    //request credentials via dialog for proxy authentication, if it is needed
                    logger?.Debug("Received error 407: proxy authentication required. Requesting credentials from user...");
                    await SimpleIoc.Default.GetInstance<ICredentialsManager>().RequestProxyCredentials();
                    if (retry)
                    {
                        return await TryReachRemoteUrl(connectivity, uri, msTimeout, logger, retry: false);
                    }
                }
                // Only a 2xx response counts as reachable; when the retry is off, a 407 therefore
                // gives false.
                return response.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                logger?.Debug($"Unable to reach: {uri.AbsoluteUri}; {e}");
                return false;
            }
            finally
            {
                cancellationTokenSource.Dispose();
            }
        }

        /// <summary>
        /// Checks if the SelmeVex.TeleService.BusinessService Api is unreachable
        /// <remarks>
        /// Might return a false positive as some methods might require authentication or validation to succeed.
        /// </remarks>
        /// </summary>
        /// <returns>true if SelmeVex.TeleService.BusinessService Api is reachable, false if unreachable, either due to DNS error oder network related error.</returns>
        public static async Task<bool> IsBusinessApiReachable(this IConnectivity connectivity, ILogger logger = null)
        {
            // Reachability is checked with 5000 ms per try; a proxy retry can add a second try.
            return await TryReachRemoteUrl(
                connectivity, 
                new Uri(ApiConfigurationManager.BusinessServiceUrl + BusinessServiceRequestEndpoint),
                5000,
                logger,
                retry: true);
        }

        public static async Task<bool> IsIdentityApiReachable(this IConnectivity connectivity, ILogger logger = null)
        {
            return await TryReachRemoteUrl(
                connectivity, 
                new Uri(ApiConfigurationManager.IdentityServiceUrl),
                5000,
                logger,
                retry: true);
        }

        /// <summary>
        /// Checks if the given Url is unreachable
        /// </summary>
        /// <returns>true if Url is reachable, false if unreachable, either due to DNS error oder network related error.</returns>
        public static async Task<bool> IsUrlReachable(this IConnectivity connectivity, string uri, ILogger logger = null)
        {
            return await TryReachRemoteUrl(connectivity, new Uri(uri), 5000,
                logger,
                retry: true);
        }
    }
}
