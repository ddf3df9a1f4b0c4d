using System;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common.Exception;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using Refit;

// ReSharper disable VirtualMemberCallInConstructor

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Base service to handle REST API related calls.
    /// <para>
    ///     Calls should be encapsulated in an ExecuteAsync method to handle the HttpClient reinitialization when the user wants to use a secondary service URL.
    /// </para>
    /// </summary>
    /// <typeparam name="TServiceClient"></typeparam>
    public abstract class BaseService<TServiceClient> : IService where TServiceClient : class
    {
        /// <summary>
        /// Serialises lazy creation, so concurrent first calls build only one client.
        /// </summary>
        private readonly object initializeLock = new object();
        private HttpClient httpClient;

        private ILogger Logger { get; }
        protected internal TServiceClient ServiceClient { get; private set; }

        protected IConnectivity Connectivity { get; }
        protected IHttpManager HttpManager { get; }
        protected abstract string BaseUrl { get; }

        public static event EventHandler<Exception> ExceptionEventHandler;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="connectivity"></param>
        /// <param name="httpManager">Http manager to create an SSL pinned HTTP client.</param>
        protected BaseService(ILogger logger, IConnectivity connectivity, IHttpManager httpManager)
        {
            Logger = logger.Tag(GetType().Name);

            Connectivity = connectivity;
            HttpManager = httpManager;
        }

        /// <summary>
        /// Reset the rest service to null. (To be called when a new service access URL is applied e.g. changed environment)
        /// </summary>
        public void Reset()
        {
            if (HttpManager != null)
                HttpManager.HttpClientConfigurationChanged -= OnHttpClientAccessChanged;

            // Clearing ServiceClient makes the next ExecuteSafeAsync rebuild the client against
            // the current BaseUrl.
            ServiceClient = null;

            httpClient?.Dispose();
            httpClient = null;
        }

        /// <summary>
        /// Initialize the rest service client to the current envirenment configuration
        /// </summary>
        internal void InitializeServiceClient()
        {
            lock (initializeLock)
            {
                // The null check inside the lock keeps a second caller from replacing a client
                // that another thread just built.
                if (ServiceClient != null)
                    return;

                httpClient = HttpManager.CreateSecureHttpClient();

                ServiceClient = CreateClient(httpClient);

                // Unsubscribing before subscribing keeps exactly one subscription after repeated
                // initialise/reset cycles.
                HttpManager.HttpClientConfigurationChanged -= OnHttpClientAccessChanged;
                HttpManager.HttpClientConfigurationChanged += OnHttpClientAccessChanged;
            }
        }

        /// <summary>
        /// Execute a HTTP action on the <see cref="ServiceClient"/> with safe error handling.
        /// </summary>
        /// <typeparam name="TReturnType">Return value of the service action.</typeparam>
        /// <param name="action">Action to be executed on the <see cref="ServiceClient"/>.</param>
        /// <param name="retryOnFail">
        /// Retry the action. (e.g. on wrong broken authentication token)
        /// Retry the action.
        /// </param>
        /// <param name="callerName"></param>
        /// <returns></returns>
        protected async Task<TReturnType> ExecuteSafeAsync<TReturnType>(Func<Task<TReturnType>> action, bool retryOnFail = true, [CallerMemberName] string callerName = null)
        {
            Logger.Verbose($"→ Invoking '{callerName}'");

            try
            {
                // Fails fast when offline, before any client is created or request is sent.
                if (!Connectivity.IsConnected)
                    throw new NoInternetException("No Internet connection available!");

                if (ServiceClient == null)
                    InitializeServiceClient();


                return await action();
            }
            catch (NoInternetException noInternet)
            {
                ExceptionEventHandler?.Invoke(this, noInternet);

                throw;
            }
            catch (ApiRequestException requestException) when (requestException.InnerException is HttpRequestException transportError)
            {
                // Refit wraps transport failures; a proxy's refused https tunnel gets the status
                // handling, the others are broadcast and thrown as the HttpRequestException
                // itself, which the callers handle.
                if (await TryHandleApiException(transportError, retryOnFail))
                    return await ExecuteSafeAsync(action, false);

                ExceptionEventHandler?.Invoke(this, transportError);
                ExceptionDispatchInfo.Capture(transportError).Throw();
                throw;
            }
            catch (Exception ex)
            {
                // May itself throw a mapped exception, such as forbidden or not found. That
                // exception replaces ex and skips the event below.
                var retryAction = await TryHandleApiException(ex, retryOnFail);
                if (retryAction)
                    return await ExecuteSafeAsync(action, false);

                // Only transport-level failures are broadcast. API errors reach the caller without
                // raising the event.
                if (ex is HttpRequestException || ex is WebException)
                {
                    ExceptionEventHandler?.Invoke(this, ex);
                }

                throw;
            }
        }

        /// <summary>
        /// Execute a HTTP action on the <see cref="ServiceClient"/> with safe error handling.
        /// </summary>
        /// <param name="action">Action to be executed on the <see cref="ServiceClient"/>.</param>
        /// <param name="retryOnFail"><c>True</c>: retry service execution on failure (e.g. if the authentication has expired).</param>
        /// <param name="callerName"></param>
        /// <returns></returns>
        protected Task ExecuteSafeAsync(Func<Task> action, bool retryOnFail = true, [CallerMemberName] string callerName = null)
        {
            return ExecuteSafeAsync(async () =>
            {
                await action();
                // A placeholder result lets the void overload share the generic retry and error
                // path.
                return HttpStatusCode.OK;
            }, retryOnFail, callerName);
        }

        /// <summary>
        /// Method that creates an instance of the REST API client encapsulating the base address to target.
        /// <para>
        ///     The default implementation returns an instance of refit to communicate to the rest API.
        /// </para>
        /// </summary>
        /// <param name="httpClient"></param>
        /// <returns></returns>
        protected virtual TServiceClient CreateClient(HttpClient httpClient)
        {
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));

            // BaseUrl is read when the client is created. Changing the environment needs Reset or
            // a configuration change before it takes effect.
            httpClient.BaseAddress = new Uri(BaseUrl);
            return RestService.For<TServiceClient>(httpClient, new RefitSettings(new NewtonsoftJsonContentSerializer()));
        }

        /// <summary>
        /// Try to handle an exception by using a specific error status code or a user authentication error.
        /// <para>
        ///     Per default an invalid HTTP status code is returned so that the error is thrown.
        /// </para>
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="retryOnFail">Indicate if the service execution should be retried. (e.g. because the authentication has expired)</param>
        /// <returns><c>True</c>: Retry to execute the HTTP request by default.</returns>
        private async Task<bool> TryHandleApiException(Exception ex, bool retryOnFail = true)
        {
            // Continue serves as a "no status found" value that falls through to the default case
            // and returns false.
            var statusCode = HttpStatusCode.Continue;

            // Unwrap status codes of expected exceptions
            switch (ex)
            {
                case ApiException apiException:
                    statusCode = apiException.StatusCode;
                    break;
                case InvalidCredentialsException _:
                    statusCode = HttpStatusCode.Unauthorized;
                    break;
                case WebException webException when webException.Response is HttpWebResponse _:
                    statusCode = ((HttpWebResponse)webException.Response).StatusCode;
                    break;
                // Check if the exception was caused by an unauthorized access to the API -> retry execution
                case HttpRequestException httpRequestException:
                {
                    // .NETStandard-implementation returns a WebException
                    if (httpRequestException.InnerException is WebException innerException && innerException.Response is HttpWebResponse _)
                        statusCode = ((HttpWebResponse)innerException.Response).StatusCode;
                    // .NET reports the proxy's 407 to an https tunnel on the exception, without a response
                    else if (httpRequestException.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        statusCode = HttpStatusCode.ProxyAuthenticationRequired;
                    break;
                }
            }

            // Common handling
            switch (statusCode)
            {
                // 204 is logged and returns false, so the original exception is rethrown.
                case HttpStatusCode.NoContent:
                    Logger.Info($"Status code: '{(int)statusCode} - {statusCode}'");
                    return false;
                case HttpStatusCode.Unauthorized when retryOnFail:
                    Logger.Info($"Status code: '{(int)statusCode} - {statusCode}'. Retrying.", ex);
                    // The token is refreshed before the caller repeats the request, so the retry
                    // carries new credentials.
                    await HttpManager.RefreshToken();
                    return true;
                case HttpStatusCode.Unauthorized:
                    Logger.Error($"Status code: '{(int)statusCode} - {statusCode}'.", ex);
                    throw new InvalidCredentialsException(ex.Message);
                case HttpStatusCode.Forbidden:
                    Logger.Error($"Status code: '{(int)statusCode} - {statusCode}'", ex);
                    throw new AccessForbiddenException();
                case (HttpStatusCode)429:
                    Logger.Error($"Too many requests. Slow down: '{statusCode}'", ex);
                    throw new TooManyRequestsException();
                case HttpStatusCode.NotFound:
                    Logger.Error($"Resource not found: '{statusCode}'", ex);
                    throw new NotFoundException();
                case HttpStatusCode.ProxyAuthenticationRequired:
                    Logger.Debug("Received error 407: proxy authentication required. Setting up authentication ...");
                    // Whether a retry follows is left to the proxy setup result. It receives true
                    // on the already-retried attempt.
                    return await HttpManager.SetupProxyAuthentication(!retryOnFail);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Rebuilds the HTTP client when the manager's configuration changes, for example the
        /// proxy, without waiting for a Reset.
        /// </summary>
        private void OnHttpClientAccessChanged(object sender, EventArgs e)
        {
            httpClient?.Dispose();

            httpClient = HttpManager.CreateSecureHttpClient();

            ServiceClient = CreateClient(httpClient);
        }
    }
}
