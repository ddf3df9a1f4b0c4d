/*
 * Builds the app's service container and drives startup. The constructor loads API configuration
 * and fills the SimpleIoc container in a fixed order: shared registrations, subclass Forms and
 * platform registrations, late registrations, then the view model locator.
 * BackgroundInitializeAndConnect runs the startup sequence once per instance: credentials,
 * database, certificate pinning, update check, account restore, token, user data and signalling
 * connection. Its outcome is kept in a TaskCompletionSource, so later callers get the same result.
 * Deep-link handling clears stored credentials or switches features on. Subclasses supply the
 * asset loader and platform registrations, and can replace the logger and locator.
 */
namespace SelmeVex.TeleService.RequesterClient.Core
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Ioc;
    using GalaSoft.MvvmLight.Messaging;

    using Helper;
    using Licenses;
    using Logger;

    using Plugin.Connectivity.Abstractions;

    using Plugin.Permissions;
    using Plugin.Permissions.Abstractions;
    using Plugin.Settings;
    using Plugin.Settings.Abstractions;

    using Certificates;
    using CallHandling;
    using Conference;
    using Common;
    using Common.Exception;
    using DevicePairing;
    using FeatureToggle;
    using Manager;
    using Media;
    using Notifications;
    using Repository;
    using Repository.SQLite;
    using Resources;
    using Extensions;
    using Model.User;
    using Security;
    using Service;
    using Service.Api;
    using Service.Identity;
    using Service.Logout;
    using ViewModel;

    public abstract class AppSetup
    {
        /// <summary>
        /// The logger, settings and asset loader are created on first use. The asset loader and
        /// settings are first read when EnsureInitialized loads the API configuration.
        /// </summary>
        private readonly Lazy<ILogger> lazyLogger;
        private readonly Lazy<ISettings> lazySettings;
        private readonly Lazy<IAssetLoader> lazyAssetLoader;
        /// <summary>
        /// Set on the first BackgroundInitializeAndConnect call and never cleared, so every later
        /// call returns that first outcome, including a stored exception.
        /// </summary>
        private TaskCompletionSource<Enums.AppInitializationResult> backgroundTaskCompletionSource;
        /// <summary>
        /// Set before any setup work, so if a step throws, later calls still return early and do
        /// not retry.
        /// </summary>
        private bool isInitialized;

        protected abstract void InitializePlatformIoc();

        protected abstract void InitializeFormsIoc();

        protected abstract IAssetLoader GetAssetLoaderFactory();

        public ViewModelLocator Locator { get; private set; }

        public ILogger Logger => this.lazyLogger.Value;

        /// <summary>
        /// EnsureInitialized runs here, in the base constructor, so the abstract and virtual
        /// overrides it calls run before the derived constructor body and cannot rely on fields
        /// that body sets.
        /// </summary>
        protected AppSetup()
        {
            this.lazyLogger = new Lazy<ILogger>(this.GetLoggerFactory);
            this.lazyAssetLoader = new Lazy<IAssetLoader>(this.GetAssetLoaderFactory);
            this.lazySettings = new Lazy<ISettings>(() => CrossSettings.Current);

            this.EnsureInitialized();
        }

        public void EnsureInitialized()
        {
            if (this.isInitialized)
            {
                return;
            }

            this.isInitialized = true;

            // Reading both lazy values here is what first creates the asset loader, through
            // GetAssetLoaderFactory, and the settings instance.
            ApiConfigurationManager.LoadConfiguration(this.lazyAssetLoader.Value, this.lazySettings.Value);

            // The first-chance step resets the container, so it must come before any other
            // registration or everything registered earlier is discarded.
            this.InitializeIocContainerFirstChance();

            // Requires IFeatureConfigService from the first-chance step; it is resolved before the
            // subclasses add their registrations.
            SimpleIoc.Default.GetInstance<IFeatureConfigService>().ResetConfig();

            this.InitializeFormsIoc();
            this.InitializePlatformIoc();

            // Late registrations run after the subclass ones, so anything they create at once can
            // resolve platform services.
            this.InitializeIocContainerLastChance();

            // Created last, so view models resolved through the locator find a fully populated
            // container.
            this.Locator = this.CreateViewModelLocator();
        }

        public async Task<Enums.AppInitializationResult> BackgroundInitializeAndConnect(
            bool shouldWaitForConnect = true)
        {
            // A repeat or overlapping call awaits the task of the first call instead of running
            // startup again.
            if (this.backgroundTaskCompletionSource != null)
            {
                return await this.backgroundTaskCompletionSource.Task;
            }

            // Assigned before the first await, so calls made while startup is still running share
            // this task.
            this.backgroundTaskCompletionSource = new TaskCompletionSource<Enums.AppInitializationResult>();

            UserCredentials credentials;
            IAccountManager accountManager;
            IConnectivity connectivity;
            AccountModel model;

            try
            {
                credentials = await SimpleIoc.Default.GetInstance<ICredentialsManager>().GetCredentialsAndMigrate();

                await SimpleIoc.Default.GetInstance<IDatabaseManager>().UpdateIfRequired();

                await SimpleIoc.Default.GetInstance<ICertificatePinManager>().InitializeCertificatePinning();

                // Does not throw when an update is required; it faults the completion source
                // instead. Execution continues, but every later TrySetResult fails, so the final
                // await throws AppUpdateRequiredException.
                await this.CheckIfAppUpdateIsRequired();

                accountManager = SimpleIoc.Default.GetInstance<IAccountManager>();

                connectivity = SimpleIoc.Default.GetInstance<IConnectivity>();

                model = await this.RestoreAccountModel(credentials, connectivity, accountManager);
            }
            catch (Exception e)
            {
                // Faulting the shared task means later callers see the same exception; the rethrow
                // reports it to this caller.
                this.backgroundTaskCompletionSource.TrySetException(e);

                throw;
            }

            if (!model.IsAuthenticated)
            {
                this.backgroundTaskCompletionSource.TrySetResult(Enums.AppInitializationResult.Unauthorized);

                return await this.backgroundTaskCompletionSource.Task;
            }

            // Being offline counts as Success: no token is fetched and no signalling connection is
            // tried.
            if (!connectivity.IsConnected)
            {
                this.Logger.Warn("No Internet connection. Background connection not attempted");

                this.backgroundTaskCompletionSource.TrySetResult(Enums.AppInitializationResult.Success);

                return await this.backgroundTaskCompletionSource.Task;
            }

            try
            {
                // Any token failure is reported as Error, and the exception itself is dropped.
                await SimpleIoc.Default.GetInstance<IHttpManager>().GetActiveToken(false);
            }
            catch (Exception)
            {
                this.backgroundTaskCompletionSource.TrySetResult(Enums.AppInitializationResult.Error);

                return await this.backgroundTaskCompletionSource.Task;
            }

            try
            {
                // A failure here is only logged and startup goes on to signalling. An admin user
                // type ends with Error and no connection.
                await accountManager.UpdateUserData();

                var isAdmin = accountManager.UserType.IsAdmin();

                if (isAdmin)
                {
                    this.backgroundTaskCompletionSource.TrySetResult(Enums.AppInitializationResult.Error);

                    return await this.backgroundTaskCompletionSource.Task;
                }
            }
            catch (Exception e)
            {
                this.Logger.Error("Failed to UpdateUserData on startup.", e);
            }

            var signalManager = SimpleIoc.Default.GetInstance<ISignalling>();

            // Catching inside the local function keeps a failed connect from escaping, including
            // when it is started without being awaited.
            async Task ConnectToSignallingServer()
            {
                try
                {
                    await signalManager.Connect();
                }
                catch (Exception e)
                {
                    this.Logger.Error("Unhandled exception while attempting to connect ot the signalling server", e);
                }
            }

            // With false, Success is reported while the connection attempt is still running.
            if (shouldWaitForConnect)
            {
                await ConnectToSignallingServer();
            }
            else
            {
#pragma warning disable 4014
                // Warning CS4014 is silenced because the task is started on purpose without
                // awaiting it.
                ConnectToSignallingServer();
#pragma warning restore 4014
            }

            this.backgroundTaskCompletionSource.TrySetResult(Enums.AppInitializationResult.Success);

            return await this.backgroundTaskCompletionSource.Task;
        }

        public async Task DoCleanup()
        {
            await SimpleIoc.Default.GetInstance<ILogoutService>().EmergencyLogoutAsync(false);
        }

        public void HandleDeepLinkStartParameter(Uri activationUri)
        {
            this.Logger.Info($"Handling activation URI {activationUri} with path: {activationUri.AbsolutePath}");

            // Matching is exact and case-sensitive on the path; any other path is ignored.
            switch (activationUri.AbsolutePath)
            {
                case "/deleteCredentials":
                    {
                        this.Logger.Info("Clearing stored credentials");

                        var credentialsManager = SimpleIoc.Default.GetInstance<ICredentialsManager>();

                        var credentials = credentialsManager.GetCredentials();

                        // With no stored credentials nothing is deleted, but the "environments"
                        // setting below is still removed.
                        if (credentials != null)
                        {
                            credentialsManager.DeleteCredentials(credentials.AccountName);
                            credentialsManager.DeleteProxyCredentials();
                        }

                        this.lazySettings.Value.Remove("environments");

                        this.Logger.Info("Credentials cleared");

                        break;
                    }

                case "/toggleFeature":
                    {
                        // For "?feature=LoggingEnabled,UseAec,LoggingEnabled" the prefix is
                        // removed and the text split; Distinct then leaves "LoggingEnabled" and
                        // "UseAec". An empty query yields one empty entry, which fails to parse
                        // and is skipped.
                        var features = activationUri.Query.Replace("?feature=", string.Empty)
                            .Split(',')
                            .Distinct(StringComparer.CurrentCultureIgnoreCase);

                        var featureConfig = SimpleIoc.Default.GetInstance<IFeatureConfigService>();

                        foreach (var feature in features)
                        {
                            // Names that do not parse as ToggleableFeature are skipped silently.
                            if (!Enum.TryParse(feature, out ToggleableFeature parsedFeature))
                            {
                                continue;
                            }

                            switch (parsedFeature)
                            {
                                // These two features parse but the deep link leaves them
                                // unchanged.
                                case ToggleableFeature.PairWithGlasses:
                                case ToggleableFeature.UseAec:
                                    continue;

                                case ToggleableFeature.DiagnosticsMode:
                                    SimpleIoc.Default.GetInstance<IDiagnosticsHelper>().ShowDiagnosticsNotification();
                                    // Toggles are only ever set to true here; a deep link cannot
                                    // switch a feature off.
                                    featureConfig.FeatureConfig.FeatureToggles[parsedFeature] = true;
                                    continue;
                                
                                case ToggleableFeature.LoggingEnabled:
                                case ToggleableFeature.ExtendedIceLinkLogs:
                                    featureConfig.FeatureConfig.FeatureToggles[parsedFeature] = true;
                                    continue;

                                case ToggleableFeature.ArAnnotations:
                                    this.EnableArAnnotations(featureConfig);
                                    // The break leaves only the inner switch, so the loop
                                    // continues as with continue. Features not listed are ignored.
                                    break;
                            }
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Called at the first access of Logger through the lazy field, which may happen while the
        /// base constructor is still running.
        /// </summary>
        protected virtual ILogger GetLoggerFactory()
        {
            return new BaseLogger();
        }

        protected virtual ViewModelLocator CreateViewModelLocator()
        {
            return new ViewModelLocator(null);
        }

        protected virtual void InitializeIocContainerFirstChance()
        {
            // Clears all registrations and cached instances, so services created before this point
            // are not reused.
            SimpleIoc.Default.Reset();

            // Registers the container itself so services can ask for it as a dependency.
            SimpleIoc.Default.Register(() => SimpleIoc.Default);

            // Registered as factories, so the logger, asset loader, settings, permissions and
            // messenger are read only when first resolved.
            SimpleIoc.Default.Register(() => this.Logger);
            SimpleIoc.Default.Register(() => this.lazyAssetLoader.Value);

            SimpleIoc.Default.Register<IResourceLoader, ResourceLoader>();
            
            SimpleIoc.Default.Register<IFeatureConfigService, FeatureConfigService>();

            SimpleIoc.Default.Register<IRepository, SqlRepository>();

            SimpleIoc.Default.Register(() => CrossPermissions.Current);

            SimpleIoc.Default.Register(() => Messenger.Default);

            SimpleIoc.Default.Register<IMessageManager, MessageManager>();
            SimpleIoc.Default.Register<IFileManager, FileManager>();

            SimpleIoc.Default.Register<IIdentityService, IdentityService>();
            SimpleIoc.Default.Register<IApiService, ApiService>();


            SimpleIoc.Default.Register<IRealmManager, RealmManager>();
            SimpleIoc.Default.Register<IAccountManager, AccountManager>();

            SimpleIoc.Default.Register<ILogoutService, LogoutService>();

            SimpleIoc.Default.Register<IGroupCallManager, GroupCallManager>();
            SimpleIoc.Default.Register<IGroupCallPeerManager, GroupCallPeerManager>();
            SimpleIoc.Default.Register<IConferenceViewManager, ConferenceViewManager>();

            SimpleIoc.Default.Register<IDataManager, DataManager>();

            SimpleIoc.Default.Register<ILicenseLoader, LicenseLoader>();

            SimpleIoc.Default.Register(() => this.lazySettings.Value);

            SimpleIoc.Default.Register<IDatabaseManager, DatabaseManager>();

            SimpleIoc.Default.Register<IIncidentManager, SelectedIncidentManager>();

            SimpleIoc.Default.Register<IPairingManager, PairingManager>();

            SimpleIoc.Default.Register<IAppVersionController, AppVersionController>();

            SimpleIoc.Default.Register<IUserActivityTrackerManager, UserActivityTrackerManager>();
            SimpleIoc.Default.Register<IAppBadgeManager, AppBadgeManager>();

            SimpleIoc.Default.Register<IProxyResolver, CommonProxyResolver>();

            // Code that resolves HttpMessageHandler gets a plain HttpClientHandler unless a
            // subclass changes this registration.
            SimpleIoc.Default.Register<HttpMessageHandler, HttpClientHandler>();
            SimpleIoc.Default.Register<ISignalling, SignallingService>();
            SimpleIoc.Default.Register<IIceServerCache, IceServerCache>();
        }

        protected virtual void InitializeIocContainerLastChance()
        {
            SimpleIoc.Default.Register<IHttpManager, HttpManager>();
            SimpleIoc.Default.Register<INotificationManager, NotificationManager>();
            SimpleIoc.Default.Register<IStatusManager, StatusManager>();
            SimpleIoc.Default.Register<INetworkManager, NetworkManager>();

            // Passing true makes SimpleIoc build these two at registration, so their dependencies
            // must already be registered.
            SimpleIoc.Default.Register<ICertificatePinManager, CertificatePinManager>(true);
            SimpleIoc.Default.Register<IImageManager, ImageManager>(true);
            SimpleIoc.Default.Register<IDiagnosticsHelper, DiagnosticsHelper>();

            // The pairing managers subscribe to their channels when the hub connects, so they are
            // made before any connection (this also makes the pairing manager of a stored pairing
            // ping at once).
            SimpleIoc.Default.GetInstance<IPairedDeviceCallManager>();
        }

        /// <summary>
        /// Acceptance is stored per user id as the string "1". A missing key reads as "0", and any
        /// settings error counts as not accepted.
        /// </summary>
        private bool CheckEulaAccepted(string userId)
        {
            try
            {
                var hasAcceptedVersion = this.lazySettings.Value.GetValueOrDefault($"EULAAccepted.{userId}", "0");
                return hasAcceptedVersion.Equals("1");
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Any failure while checking or handling an update is logged and swallowed, so startup
        /// continues. This writes to the completion source field, so it must run after
        /// BackgroundInitializeAndConnect has created it.
        /// </summary>
        private async Task CheckIfAppUpdateIsRequired()
        {
            try
            {
                var appVersionController = SimpleIoc.Default.GetInstance<IAppVersionController>();
                var isAppUpdateRequired = await appVersionController.CheckIfAppUpdateIsRequired();
                if (isAppUpdateRequired)
                {
                    await appVersionController.HandleAppUpdateRequired();
                    this.backgroundTaskCompletionSource.TrySetException(new AppUpdateRequiredException());
                }
            }
            catch (Exception e)
            {
                SimpleIoc.Default.GetInstance<ILogger>().Error($"Unable to check for app updates: {e.Message}");
            }
        }
        
        /// <summary>
        /// Returns the cached model at once if it is already authenticated or no account name is
        /// stored; otherwise it tries to fetch the account from the server.
        /// </summary>
        private async Task<AccountModel> RestoreAccountModel(
            UserCredentials credentials, 
            IConnectivity connectivity, 
            IAccountManager accountManager)
        {
            var accountModel = await accountManager.GetCachedAccountModel();

            if (accountModel.IsAuthenticated || string.IsNullOrEmpty(credentials?.AccountName))
            {
                return accountModel;
            }
            
            var dialogService = SimpleIoc.Default.GetInstance<IDialogService>();

            // While offline, the dialog is shown again each time it returns true. A false result
            // returns the unauthenticated cached model, which startup reports as Unauthorized.
            while (!connectivity.IsConnected)
            {
                var popupResult = await dialogService.ShowTwoButtonDialog(
                    AppResources.AppUpdateRestoreAccountNoInternetError,
                    $"{AppResources.EmailAddress}: {credentials.AccountName}",
                    AppResources.Retry,
                    AppResources.ProfilePageMenuTitleLogOut);

                if (!popupResult)
                {
                    return accountModel;
                }
            }

            try
            {
                accountModel = await accountManager.RequestAccountData();
                // Marks the EULA as accepted for the fetched account id, using the same key that
                // CheckEulaAccepted reads.
                this.lazySettings.Value.AddOrUpdateValue(
                    $"EULAAccepted.{accountModel.Id}",
                    "1");
            }
            catch (Exception e)
            {
                // On failure the cached model is returned unchanged.
                this.Logger.Error("Failed to restore account model", e);
            }

            return accountModel;
        }

        private void EnableArAnnotations(IFeatureConfigService featureConfigService)
        {
            var dialogService = SimpleIoc.Default.GetInstance<IDialogService>();
            
            // IArUtils may not be registered on every platform, so registration is checked before
            // resolving it; otherwise only the not-supported dialog is shown.
            if (SimpleIoc.Default.IsRegistered<IArUtils>() && SimpleIoc.Default.GetInstance<IArUtils>().IsArSupported)
            {
                featureConfigService.FeatureConfig.FeatureToggles[ToggleableFeature.ArAnnotations] = true;
                // Stored as the string "True", from bool.ToString, in addition to the in-memory
                // toggle. The dialog calls are not awaited.
                this.lazySettings.Value.AddOrUpdateValue("ArAnnotationsEnabled", true.ToString());
                dialogService.ShowSingleButtonDialog(
                    AppResources.ArAnnotationsActivatedDeeplink,
                    AppResources.ARModePopupTitle);
            }
            else
            {
                dialogService.ShowSingleButtonDialog(
                    AppResources.ARModeNotSupported,
                    AppResources.ARModePopupTitle);
            }
        }
    }
}
