using System;
using System.Net.Http;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using Refit;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Manages the auth token, tenant id and proxy setup of the HTTP clients.
    /// </summary>
    public interface IHttpManager
    {
        /// <summary>
        /// Requests a new token and sets it in the http client. Should only be called from AccountManager.
        /// </summary>
        Task RequestAndSetToken(string accountName, string password, int tenantId);

        /// <summary>
        /// Sets the token manually
        /// </summary>
        void SetToken(string token, int tenantId);

        /// <summary>
        /// Used to refresh the current in-use http-client token.
        /// Can be called when a a 401 is returned from server.
        /// </summary>
        Task RefreshToken();

        /// <summary>
        /// forceUnauthenticated gives a client without the auth token.
        /// </summary>
        HttpClient CreateSecureHttpClient(bool forceUnauthenticated = false);

        /// <summary>
        /// Creates a MessageHandler to include in Http Client, which adds the proxy-authorization
        /// https header in case the server is connected via a proxy
        /// </summary>
        HttpMessageHandler CreateSecureProxyHttpMessageHandler();

        /// <summary>
        /// With forceRefresh true, a new token is fetched rather than returning the current one.
        /// </summary>
        Task<string> GetActiveToken(bool forceRefresh = false);

        /// <summary>
        /// Clears token and client state, for example on logout.
        /// </summary>
        void Reset();

        /// <summary>
        /// Raised when token or proxy changes mean HTTP clients should be created again.
        /// </summary>
        event EventHandler HttpClientConfigurationChanged;

        /// <summary>
        /// Used for logging in currently (in other views the session token will be renewed automatically in the auth header field)
        /// Also, it only allows username + password authentication. Would need a bit of a refactor for SSO.
        /// </summary>
        /// <returns>HttpClient with password + username set in Auth header; Previously also included a redundant tenantid request check (do we actually need to check if a tenantid exists? 2021 - yes </returns>
        Task<HttpClient> CreateSecureHttpClientAndToken(string accountName, string password);

        /// <summary>
        /// TenantId used for the Http Client
        /// </summary>
        int? TenantId { get; }

        /// <summary>
        /// The result reports whether proxy authentication was set up.
        /// </summary>
        Task<bool> SetupProxyAuthentication(bool forceRequest = false);
    }
}
