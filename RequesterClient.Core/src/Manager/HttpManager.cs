/*
 * Builds HttpClient instances on the certificate pin manager's handler and the system default
 * proxy, adding a bearer token and tenant id when both are held. Tokens come from an OAuth
 * password-grant request to the identity service, run only after an app-update check.
 * RequestAndSetToken and SetToken store the token and tenant, and GetActiveToken refreshes from
 * saved credentials when the token is missing, expired or a refresh is forced. Concurrent token
 * requests share one in-flight TaskCompletionSource, and concurrent proxy-credential setups share
 * another. A change of token or proxy credentials raises HttpClientConfigurationChanged so that
 * subscribers can rebuild their clients.
 */
using IdentityModel.Client;
using Newtonsoft.Json;
using SelmeVex.TeleService.RequesterClient.Core.Certificates;
using SelmeVex.TeleService.RequesterClient.Core.Common.Exception;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using Remote.Sdk.Extensions;
using System.Net;
using System.Diagnostics.Contracts;
using System.Collections.Generic;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    public class HttpManager : IHttpManager
    {
        public event EventHandler HttpClientConfigurationChanged;

        internal string AccessToken
        {
            get => accessToken;
            // Assigning the same value does nothing, so listeners hear only real changes. A new
            // value first recomputes the expiry from the token's exp claim and then raises the
            // event.
            private set
            {
                if (accessToken == value)
                {
                    return;
                }

                accessToken = value;
                TrySetTokenExpiration(accessToken);
                HttpClientConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int? TenantId { get; private set; }

        /// <summary>
        /// Without a parsed expiry the token never counts as expired, so only a missing token or
        /// forceRefresh triggers a refresh.
        /// </summary>
        private bool IsTokenExpired =>
            accessTokenExpiration.HasValue && accessTokenExpiration.Value < DateTime.UtcNow;

        /// <summary>
        /// Only clients that carry a token get this timeout; unauthenticated clients keep
        /// HttpClient's default.
        /// </summary>
        private const int HttpClientTimeoutInMinutes = 10;

        private readonly ILogger logger;
        private readonly ICertificatePinManager certificatePinManager;
        private readonly ICredentialsManager credentialsManager;

        private readonly object tokenLock = new object();
        /// <summary>
        /// While one of these sources is incomplete, later callers await its task instead of
        /// starting a second request.
        /// </summary>
        private TaskCompletionSource<string> requestTokenTcs;
        private TaskCompletionSource<bool> setupProxyAuthTcs;

        private string accessToken;
        private DateTime? accessTokenExpiration;
        private System.Net.NetworkCredential proxyNetworkCredentials;

        public HttpManager(ILogger logger, ICertificatePinManager certificatePinManager, ICredentialsManager credentialsManager)
        {
            this.logger = logger.Tag(nameof(HttpManager));
            this.certificatePinManager = certificatePinManager;
            this.credentialsManager = credentialsManager;
        }

        public HttpClient CreateSecureHttpClient(bool forceUnauthenticated = false)
        {
            // A token is attached only when both the token and the tenant are set; otherwise the
            // client goes out without authentication.
            return !forceUnauthenticated && AccessToken != null && TenantId != null
                   ? CreateSecureHttpClientWithToken(AccessToken, TenantId)
                   : CreateSecureHttpClientWithToken(string.Empty, null);
        }

        public async Task<HttpClient> CreateSecureHttpClientAndToken(string accountName, string password)
        {
            if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(password))
            {
                throw new InvalidCredentialsException("Failed to initialize, credentials are missing.");
            }

            // The token goes only into the returned client: AccessToken and TenantId stay
            // unchanged, and no tenant header is set.
            var accessToken = await RequestToken(accountName, password, null);
            return CreateSecureHttpClientWithToken(accessToken, null);
        }

        public async Task RequestAndSetToken(string accountName, string password, int tenantId)
        {
            if (string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(password))
            {
                throw new InvalidCredentialsException("Failed to initialize, credentials are missing.");
            }

            var accessToken = await RequestToken(accountName, password, tenantId);

            SetToken(accessToken, tenantId);
        }

        public void SetToken(string token, int tenantId)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidCredentialsException("Failed to initialize, token is missing.");
            }

            // TenantId is set before AccessToken because the AccessToken setter raises
            // HttpClientConfigurationChanged, so handlers calling CreateSecureHttpClient see both
            // values.
            lock (tokenLock)
            {
                TenantId = tenantId;
                AccessToken = token;
                logger.Debug("HTTPManager initialized with given token.");
            }
        }

        public Task RefreshToken()
        {
            var credentials = credentialsManager.GetCredentials();
            // With no stored credentials this throws synchronously, not as a faulted task.
            return credentials != null
                   ? RequestAndSetToken(credentials.AccountName, credentials.Password, credentials.TenantId)
                   : throw new InvalidCredentialsException("Unable to Request token. No credentials found.");
        }

        public async Task<string> GetActiveToken(bool forceRefresh = false)
        {
            // If a token request is already running, this waits for it and drops forceRefresh,
            // because that request has just produced a token. If that request failed, its
            // exception is rethrown here.
            if (requestTokenTcs != null && !requestTokenTcs.Task.IsCompleted)
            {
                await requestTokenTcs.Task;
                forceRefresh = false;
            }

            if (forceRefresh || AccessToken == null || IsTokenExpired)
            {
                await RefreshToken();
            }

            return AccessToken;
        }

        public void Reset()
        {
            // Clearing AccessToken raises the change event only if a token was held, and it does
            // so while TenantId is still set. The proxy credentials are cleared without an event.
            AccessToken = null;
            TenantId = null;
            accessTokenExpiration = null;
            proxyNetworkCredentials = null;
        }

        public async Task<bool> SetupProxyAuthentication(bool forceRequest = false)
        {
            // A proxy setup already in progress hands its result, or its exception, to this
            // caller.
            if (setupProxyAuthTcs != null && !setupProxyAuthTcs.Task.IsCompleted)
            {
                return await setupProxyAuthTcs.Task;
            }

            setupProxyAuthTcs = new TaskCompletionSource<bool>();

            var credentials = credentialsManager.GetProxyCredentials();
            // forceRequest asks RequestProxyCredentials for credentials even when stored proxy
            // credentials exist.
            if (forceRequest || credentials == null)
            {
                try
                {
                    credentials = await credentialsManager.RequestProxyCredentials();
                }
                catch (Exception exception)
                {
                    setupProxyAuthTcs.TrySetException(exception);
                    return await setupProxyAuthTcs.Task;
                }
            }

            // A null result leaves any earlier proxyNetworkCredentials in place and returns false.
            if (credentials != null)
            {
                proxyNetworkCredentials = new System.Net.NetworkCredential(
                    credentials.AccountName,
                    credentials.GetSecurePassword());

                logger.Debug("Updated proxy authentication credentials.");
                HttpClientConfigurationChanged?.Invoke(this, EventArgs.Empty);

                setupProxyAuthTcs.TrySetResult(true);
            }
            else
            {
                setupProxyAuthTcs.TrySetResult(false);
            }

            // A failed credential request completes this source with its exception, so later calls
            // do not wait on it.
            return await setupProxyAuthTcs.Task;
        }

        public HttpMessageHandler CreateSecureProxyHttpMessageHandler()
        {
            var handler = certificatePinManager.CreateSecureHttpClientHandler();
            AddProxyConfigurationToHTTPClientHandler(handler);
            return handler;
        }

        private async Task<string> RequestToken(string userName, string password, int? tenantId)
        {
            // Returns the pending token of a request already in progress, even if that request
            // used a different user, password or tenant.
            if (requestTokenTcs != null && !requestTokenTcs.Task.IsCompleted)
            {
                return await requestTokenTcs.Task;
            }

            requestTokenTcs = new TaskCompletionSource<string>();

            try
            {
                // The app-version check runs before any network request. A required update throws
                // AppUpdateRequiredException, which goes into the source so that waiting callers
                // receive it too.
                await PreRequestTokenChecks();
            }
            catch (Exception exception)
            {
                requestTokenTcs.TrySetException(exception);
                return await requestTokenTcs.Task;
            }

            try
            {
                var password_token = await RequestPasswordToken(userName, password, tenantId);

                requestTokenTcs.TrySetResult(password_token);
                return await requestTokenTcs.Task;
            }
            catch (Exception exception)
            {
                requestTokenTcs.TrySetException(exception);
                return await requestTokenTcs.Task;
            }
        }

        private HttpClient CreateSecureHttpClientWithToken(string token, int? tenantId)
        {
            var httpClientHandler = CreateSecureProxyHttpMessageHandler();
            var httpClient = new HttpClient(httpClientHandler, disposeHandler: true);

            if (!string.IsNullOrEmpty(token))
            {
                httpClient.Timeout = TimeSpan.FromMinutes(HttpClientTimeoutInMinutes);
                httpClient.SetBearerToken(token);
            }

            if (tenantId.HasValue)
            {
                httpClient.SetTenantId(tenantId.Value);
            }

            return httpClient;
        }

        private async Task<string> RequestPasswordToken(string userName, string password, int? tenantId)
        {
            // The client is forced unauthenticated so the token request carries no earlier bearer
            // token or tenant header, while still using the pinned handler and the proxy.
            var client = CreateSecureHttpClient(true);
            var tokenClient = new PasswordTokenRequest
            {
                Address = ApiConfigurationManager.IdentityServiceUrl + "/connect/token",
                UserName = userName,
                Password = password,
                ClientId = "ro.client",
                ClientSecret = "secret",
                Scope = string.Empty,
                Parameters = tenantId == null ? null : new Dictionary<string, string> { { "tenantId", tenantId.ToString() } }
            };
            var response = await client.RequestPasswordTokenAsync(tokenClient);

            // If the protocol response is an error, raise an exception instead of returning null
            if (response.IsError)
            {
                var exception = new Exception(response.Error);

                // Checks run from specific to general: markers in the raw body map to
                // reset-required and locked-out, an invalid_grant error maps to invalid
                // credentials, and anything else is thrown as a plain Exception carrying the error
                // text.
                if (response.Raw.Contains("password_reset_enabled"))
                {
                    throw new PasswordResetRequiredException(exception);
                }

                if (response.Raw.Contains("locked_out"))
                {
                    throw new LockedOutException(exception);
                }

                if (response.Error.Contains("invalid_grant"))
                {
                    throw new InvalidCredentialsException(exception);
                }

                throw exception;
            }

            return response.AccessToken;
        }

        private void AddProxyConfigurationToHTTPClientHandler(HttpMessageHandler handler)
        {
            // Proxy settings apply only to an HttpClientHandler; a handler of any other type is
            // returned unchanged.
            if (!(handler is HttpClientHandler clientHandler))
            {
                return;
            }

            clientHandler.UseProxy = true;
            // The handler uses the process-wide default proxy object, so the credentials below are
            // assigned on that shared object.
            clientHandler.Proxy = WebRequest.DefaultWebProxy;

            if (proxyNetworkCredentials != null)
            {
                clientHandler.Proxy.Credentials = proxyNetworkCredentials;
            }
        }

        private async Task PreRequestTokenChecks()
        {
            // Resolved from the global IoC container at call time, not injected through the
            // constructor.
            var appVersionController = SimpleIoc.Default.GetInstance<IAppVersionController>();

            if (await appVersionController.CheckIfAppUpdateIsRequired())
            {
                await appVersionController.HandleAppUpdateRequired();
                throw new AppUpdateRequiredException();
            }
        }

        /// <summary>
        /// The expiry is cleared first, so an empty token, an unreadable exp or a parse exception
        /// all leave it null. Exceptions are only logged, and exp is read as Unix seconds converted
        /// to UTC.
        /// </summary>
        private void TrySetTokenExpiration(string token)
        {
            accessTokenExpiration = null;

            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            try
            {
                if (long.TryParse(JwtUtils.GetValueFromAccessToken(token, "exp"), out var exp))
                {
                    accessTokenExpiration = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
                }
            }
            catch (Exception exception)
            {
                logger.Warn("Could not parse token expiration time.", exception);
            }
        }
    }
}
