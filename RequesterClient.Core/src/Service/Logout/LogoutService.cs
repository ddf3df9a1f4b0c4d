/*
 * Ends a signed-in session. It unpairs the device, disconnects signalling, unregisters push,
 * deletes stored credentials, resets cached data, services and settings, drops the user database
 * and files, and then navigates to the login page. Every public method except SoftLogout goes
 * through the private LogoutAsync, whose flag decides whether failures propagate or are swallowed.
 * The emergency variants may then show an error dialog. SoftLogout only unpairs, disconnects and
 * unregisters, in parallel, and neither clears data nor navigates.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Settings.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;

namespace SelmeVex.TeleService.RequesterClient.Core.Service.Logout
{
    public class LogoutService : ILogoutService
    {
        private readonly IRepository repository;
        private readonly IAccountManager accountManager;
        private readonly IViewModelLocator locator;
        private readonly IDataManager manager;
        private readonly IIdentityService identityService;
        private readonly IApiService apiService;
        private readonly IHttpManager httpManager;
        private readonly IFileAccess fileAccess;
        private readonly ICredentialsManager credentialsManager;
        private readonly IStatusManager statusManager;
        private readonly IDialogService dialogService;
        private readonly ISignalling signalManager;
        private readonly ILogger logger;
        private readonly IIncidentManager incidentManager;
        private readonly IPairingManager pairingManager;
        private readonly IRealmManager realmManager;
        private readonly IFeatureConfigService featureConfigService;
        private readonly INavigationServiceAsync navigationServiceAsync;
        private readonly IPushRegistration pushRegistration;
        private readonly IAppBadgeManager appBadgeManager;
        private readonly ISettings settings;
        private readonly IAssetLoader assetLoader;
        private readonly IDiagnosticsHelper diagnosticsHelper;
        private readonly IIceServerCache iceServerCache;

        /// <summary>
        /// Stores the injected collaborators. The logger is kept as the result of
        /// Tag("LogoutService"), not as passed in.
        /// </summary>
        public LogoutService(IRepository repository,
            IAccountManager accountManager,
            IViewModelLocator locator,
            IDataManager manager,
            IIdentityService identityService,
            IApiService apiService,
            IHttpManager httpManager,
            IFileAccess fileAccess,
            ICredentialsManager credentialsManager,
            IStatusManager statusManager,
            IDialogService dialogService,
            ISignalling signalManager,
            ILogger logger,
            IIncidentManager incidentManager,
            IPairingManager pairingManager,
            IRealmManager realmManager,
            IFeatureConfigService featureConfigService,
            INavigationServiceAsync navigationServiceAsync,
            IPushRegistration pushRegistration,
            IAppBadgeManager appBadgeManager,
            ISettings settings,
            IAssetLoader assetLoader,
            IDiagnosticsHelper diagnosticsHelper,
            IIceServerCache iceServerCache)
        {
            this.manager = manager;
            this.locator = locator;
            this.repository = repository;
            this.accountManager = accountManager;
            this.apiService = apiService;
            this.identityService = identityService;
            this.httpManager = httpManager;
            this.fileAccess = fileAccess;
            this.credentialsManager = credentialsManager;
            this.statusManager = statusManager;
            this.dialogService = dialogService;
            this.signalManager = signalManager;
            this.incidentManager = incidentManager;
            this.logger = logger.Tag("LogoutService");
            this.pairingManager = pairingManager;
            this.realmManager = realmManager;
            this.featureConfigService = featureConfigService;
            this.navigationServiceAsync = navigationServiceAsync;
            this.pushRegistration = pushRegistration;
            this.appBadgeManager = appBadgeManager;
            this.settings = settings;
            this.assetLoader = assetLoader;
            this.diagnosticsHelper = diagnosticsHelper;
            this.iceServerCache = iceServerCache;
        }

        /// <summary>
        /// Regular logout: any teardown failure is logged and rethrown to the caller. The finally
        /// block in LogoutAsync still navigates to the login page before the exception arrives.
        /// </summary>
        public Task LogoutAsync()
        {
            return LogoutAsync(false);
        }

        public async Task SoftLogout()
        {
            try
            {
                // The three steps run concurrently. If any of them fails, awaiting WhenAll throws
                // the first failure, which is logged and rethrown; the other steps may already
                // have completed.
                await Task.WhenAll(new List<Task>{pairingManager.Unpair(), signalManager.Disconnect(), pushRegistration.Unregister()});
            }
            catch (Exception e)
            {
                logger.Error("Soft Logout failed", e);
                throw;
            }
        }

        /// <summary>
        /// With showDialog true, the credentials-expired message is shown after logout. With false,
        /// the emergency logout runs without any dialog.
        /// </summary>
        public async Task EmergencyLogoutAsync(bool showDialog = true)
        {
            if (showDialog)
            {
                await EmergencyLogoutAsync(AppResources.CredentialsExpiredErrorMessage);
            }
            else
            {
                await LogoutAsync(isEmergencyLogout: true);
            }
        }

        public async Task EmergencyLogoutAsync(string dialogMessage)
        {
            // Logout runs first, so the dialog appears after the navigation to the login page. A
            // null or empty message skips the dialog.
            await LogoutAsync(isEmergencyLogout: true);

            if (!string.IsNullOrEmpty(dialogMessage))
            {
                await dialogService.ShowError(dialogMessage);
            }
        }

        public async Task LogoutPairedDevice()
        {
            // Uses the same teardown as a silent emergency logout, so failures are logged but
            // never reach the caller.
            await LogoutAsync(isEmergencyLogout: true);
        }

        /// <summary>
        /// Runs teardown in a fixed order. When isEmergencyLogout is true, failures in the two
        /// inner try blocks are dropped and the later steps still run. A failure anywhere else is
        /// logged and stops the teardown there, without rethrowing. When the flag is false, every
        /// failure is rethrown. In both modes the finally block attempts navigation to the login
        /// page, even while an exception is escaping.
        /// </summary>
        private async Task LogoutAsync(bool isEmergencyLogout)
        {
            try
            {
                try
                {
                    await pairingManager.Unpair();
                    statusManager.OnLogout();
                    try
                    {
                        // Disconnect and Unregister share one try block, so if Disconnect throws,
                        // Unregister is skipped in either mode.
                        await signalManager.Disconnect();
                        await pushRegistration.Unregister();
                    }
                    catch (Exception)
                    {
                        if (!isEmergencyLogout)
                        {
                            throw;
                        }
                    }

                    await iceServerCache.ClearCache();
                    featureConfigService.ResetConfig();
                    diagnosticsHelper.HideDiagnosticsNotification();

                    var userCredentials = credentialsManager.GetCredentials();

                    // Null credentials or an empty account name skip the environment reset and
                    // both credential deletions.
                    if (!string.IsNullOrEmpty(userCredentials?.AccountName))
                    {
                        // For a secondary account, the environment is reset from assetLoader and
                        // settings before the account's credentials are deleted.
                        if (ApiConfigurationManager.IsSecondaryAccount(userCredentials.AccountName))
                        {
                            ApiConfigurationManager.ResetEnvironment(assetLoader, settings);
                        }

                        credentialsManager.DeleteCredentials(userCredentials.AccountName);
                        credentialsManager.DeleteProxyCredentials();
                    }

                    incidentManager.Reset();
                    settings.Remove("IncidentListFilter");
                    settings.Remove("ArAnnotationsEnabled");
                    await accountManager.ResetAccountModel();
                    manager.ResetData();
                    realmManager.Reset();
                    locator.RegisterViewModels(true);

                    try
                    {
                        // If dropping the database throws, DeleteAllUserData is skipped, because
                        // both calls sit in the same try block.
                        await repository.DropUserDatabaseAsync();
                        await fileAccess.DeleteAllUserData();
                    }
                    catch (Exception)
                    {
                        if (!isEmergencyLogout)
                        {
                            throw;
                        }
                    }

                    // These resets run only after the user data steps. In an emergency logout they
                    // are still reached when the database or file deletion failed.
                    identityService.Reset();
                    apiService.Reset();
                    httpManager.Reset();
                    appBadgeManager.ClearBadge();
                }
                catch (Exception e)
                {
                    // Errors are logged in both modes; only the regular logout rethrows them.
                    logger.Error("Logout failed", e);
                    if (!isEmergencyLogout)
                    {
                        throw;
                    }
                }
            }
            finally
            {
                // Runs after success, after a swallowed error, and before a rethrown error reaches
                // the caller.
                await navigationServiceAsync.NavigateTo(NavigationTarget.LoginPage);
            }
        }
    }
}
