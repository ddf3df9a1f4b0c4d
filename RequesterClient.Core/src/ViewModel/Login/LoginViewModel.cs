/*
 * Two view models for the screens shown before login. ForceAppUpdatePageViewModel only exposes the
 * required-update text. LoginViewModel validates the typed email and password locally, then asks
 * the API for the account's tenants and a token. When there are several tenants the user picks
 * one. It then sets the token on the HTTP manager, loads user data and refuses admin accounts.
 * Last, it goes to the safety instructions or the EULA page, depending on a setting stored per
 * user. Separately, it loads registration realms on initialize when online, and again on a
 * reconnect while they are still unloaded; these realms decide IsRegistrationEnabled.
 */
using System;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common.Exception;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Login;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight.Messaging;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Validation;
using Remote.Sdk.Models;
using Plugin.Settings.Abstractions;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Login
{
    /// <summary>
    /// Holds no state of its own; the page binds only to UpdateNotification, which reads the
    /// localized resource text on every get.
    /// </summary>
    public class ForceAppUpdatePageViewModel : BaseViewModel
    {
        public string UpdateNotification
        {
            get => AppResources.AppUpdaterRequiredMessage;
        }
        public ForceAppUpdatePageViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger, IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity, IDeviceManager deviceManager, IMessenger messenger)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {}

        protected override NavigationTarget NavigationTarget => NavigationTarget.ForceAppUpdatePage;
    }

    /// <summary>
    /// DoLoginCommand is protected virtual and AccountManager is protected, so a subclass can
    /// replace the login flow while keeping the realm loading and error handling defined here.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        private readonly IStatusManager statusManager;
        private readonly IHttpManager httpManager;
        private readonly ICredentialsManager credentialsManager;
        private readonly IAppInfo appInfo;
        private readonly IFeatureConfigService featureConfigService;
        private readonly ISettings settings;
        private readonly IApiService apiService;
        private readonly IAssetLoader assetLoader;

        /// <summary>
        /// Stays null until a realm request succeeds; OnConnectivityChanged treats null as not yet
        /// loaded, and RegisterCommand passes the current value, possibly still null, to the
        /// registration page.
        /// </summary>
        private IEnumerable<RealmData> appRealms = null;

        private string email;

        private string password;

        private string validationResult;

        private bool isRegistrationEnabled;

        /// <summary>
        /// Dark is the default: the pages turn light only when the LightPreLoginPages feature is
        /// enabled.
        /// </summary>
        public bool IsDarkThemed => !featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.LightPreLoginPages);

        public bool IsRegistrationEnabled
        {
            get => isRegistrationEnabled;
            set => Set(ref isRegistrationEnabled, value);
        }

        public string Email
        {
            get => email;
            set => Set(ref email, value);
        }

        public string Password
        {
            get => password;
            set => Set(ref password, value);
        }

        public string AppInfo
        {
            // Falls back to an empty string so the bound label shows nothing rather than null.
            get => appInfo.AppVersion ?? "";
        }

        public string ValidationResult
        {
            get => validationResult;
            // Written only by DoLoginCommand and Reset; the view reads it to show the validation
            // message.
            private set => Set(ref validationResult, value);
        }

        /// <summary>
        /// Has no can-execute predicate, so it is always enabled; empty or invalid input is caught
        /// inside DoLoginCommand instead.
        /// </summary>
        public SafeCommandAsync LoginCommand { get; }

        public SafeCommandAsync RegisterCommand { get; }
        public SafeCommandAsync ResetPasswordCommand { get; }

        public SafeCommandAsync ShowDebugCommand { get; }

        /// <summary>
        /// Evaluated on each read, so bindings only notice a changed toggle when Resume raises
        /// PropertyChanged for it.
        /// </summary>
        public bool IsDiagnosticsMessageVisible => featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.DiagnosticsMode);

        protected IAccountManager AccountManager { get; }

        protected IValidator Validator { get; set; }

        protected override NavigationTarget NavigationTarget => NavigationTarget.LoginPage;

        public LoginViewModel(IDataManager manager, IAccountManager accountManager, INavigationServiceAsync navigationService,
            ILogger logger, IDialogService dialogService, INotificationManager notificationManager,
            IConnectivity connectivity, IStatusManager statusManager, IHttpManager httpManager, IDeviceManager deviceManager, ICredentialsManager credentialsManager, IAppInfo appInfo, 
            IFeatureConfigService featureConfigService, ISettings settings, IApiService apiService, IMessenger messenger, IAssetLoader assetLoader)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            AccountManager = accountManager;
            this.statusManager = statusManager;
            this.httpManager = httpManager;
            this.appInfo = appInfo;
            this.featureConfigService = featureConfigService;
            this.settings = settings;
            this.apiService = apiService;
            this.assetLoader = assetLoader;
            this.credentialsManager = credentialsManager;

            LoginCommand = new SafeCommandAsync(DoLoginCommand);
            // Its can-execute checks only the feature toggle, not whether realms loaded;
            // IsRegistrationEnabled tracks that second condition separately.
            RegisterCommand = new SafeCommandAsync(async () => await navigationService.NavigateTo(NavigationTarget.RegistrationPersonalDataPage, appRealms), () => featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.RegistrationEnabled));
            ResetPasswordCommand = new SafeCommandAsync(async () => await navigationService.NavigateTo(NavigationTarget.ResetPasswordPage));
            // Available when either the debug-page toggle or diagnostics mode is on.
            ShowDebugCommand = new SafeCommandAsync(() => navigationService.NavigateTo(NavigationTarget.DebugPage), () => featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.ShowDebugPage) || featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.DiagnosticsMode));

            // Lets realms be fetched after a reconnect when Initialize skipped them offline or the
            // first request failed.
            RegisterConnectivityEvent(OnConnectivityChanged);
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            // Passing false as the parameter skips loading realms even when online.
            if (!Connectivity.IsConnected || parameter is bool initializeRealms && !initializeRealms)
            {
                Logger.Verbose($"Skipping realm initialization. IsConnected = {Connectivity.IsConnected}");
                return;
            }

            await InitializeAppRealms();
        }

        public async override Task Resume(object parameter = null)
        {
            await base.Resume(parameter);
            RaisePropertyChanged(nameof(IsDiagnosticsMessageVisible));
        }

        internal override void Reset()
        {
            base.Reset();
            // Clears the typed credentials and any validation message so a returning user sees an
            // empty form.
            IsLoading = false;
            Email = string.Empty;
            Password = string.Empty;
            ValidationResult = string.Empty;
        }

        protected override void HandleApiException(Exception ex, [CallerMemberName] string callerName = null)
        {
            switch (ex)
            {
                // Both exception types are logged and their own message is shown as-is; every
                // other exception goes to the base handling.
                case InvalidCredentialsException _:
                case LockedOutException _:
                    Logger.Error(callerName, ex);
                    DialogService.ShowError(ex.Message);
                    break;
                default:
                    base.HandleApiException(ex, callerName);
                    break;
            }
        }

        protected virtual async Task DoLoginCommand()
        {
            try
            {
                // The finally block clears this on every exit, including the early return after
                // failed validation.
                IsLoading = true;

                // A non-empty result is shown to the user and stops the login before any network
                // call.
                ValidationResult = new LoginValidator(Email, Password).ValidateToString();
                if (!string.IsNullOrEmpty(ValidationResult))
                {
                    return;
                }
                
                // Must run before the tenant request so that request goes to the environment
                // selected for this account.
                SwitchEnviornmentIfAccountIsWhitelisted(Email);

                // A fresh source for each attempt, handed to RegisterTask together with the
                // request that uses its token.
                var cts = new System.Threading.CancellationTokenSource();
                // Any failure here is handled by the catch below, which also resets the HTTP
                // manager.
                var tenantsInfoAndToken = await RegisterTask(apiService.GetAccountTenantsInfo(Email, Password, cts.Token), cts);
                var tenantInfos = tenantsInfoAndToken.TenantInfos;
                if (!tenantInfos.Any())
                {
                    await DialogService.ShowError(AppResources.InvalidCredentialsError);
                    return;
                }

                // ToDictionary throws if two tenants share a name; that exception is handled like
                // any other login failure.
                var tenantsDict = tenantInfos.ToDictionary(t => t.TenantName);
                // With exactly one tenant this is the result; with several it is replaced by the
                // user's choice or by null.
                TenantInfo selectedTenant = tenantInfos.FirstOrDefault();
                // With one tenant it is chosen without asking; with several, a super-admin token
                // is rejected before the user is asked to pick.
                if (tenantInfos.Count > 1)
                {
                    if (IsSuperAdminToken(tenantsInfoAndToken.Token))
                    {
                        throw new AccessForbiddenException();
                    }
                    else
                    {
                        selectedTenant = await DialogService.ShowActionSheet(tenantsDict);
                    }
                }

                // Null when the user dismisses the tenant sheet.
                if (selectedTenant == null)
                {
                    IsLoading = false;
                    return;
                }

                // Set before any account call below; if a later step throws, including the admin
                // refusal, the catch resets the HTTP manager.
                httpManager.SetToken(tenantsInfoAndToken.Token, selectedTenant.TenantId);
                await AccountManager.UpdateUserData();

                // Admin accounts are refused after the user data is loaded; the account model is
                // reset first so nothing of theirs stays cached.
                if (AccountManager.UserType.IsAdmin())
                {
                    await AccountManager.ResetAccountModel();
                    throw new AccessForbiddenException();
                }

                // MainViewModel.Initialize later moves this to LoggedIn once the main page starts.
                statusManager.LoginState = LoginState.LoggingIn;

                var userId = await AccountManager.GetUserId();
                // Stored per user; "0" or no entry means the EULA still needs accepting, and the
                // credentials then go to the EULA page instead of being saved here.
                var checkEULAAccepted = settings.GetValueOrDefault($"EULAAccepted.{userId}", "0");
                var userCredentials = new UserCredentials(Email, Password, selectedTenant.TenantId);
                // Any stored value other than "0" counts as accepted.
                if (checkEULAAccepted != "0")
                {
                    credentialsManager.SaveCredentials(userCredentials);
                    await NavigationService.NavigateTo(NavigationTarget.SafetyInstructionPage);
                }
                else
                {
                    await NavigationService.NavigateTo(NavigationTarget.EulaPage, userCredentials);
                }
            }
            catch (AppUpdateRequiredException)
            {
            }
            catch (Exception e)
            {
                // Runs for every failure except AppUpdateRequiredException, so a token set earlier
                // in this attempt is reset before the error is shown.
                httpManager.Reset();
                HandleApiException(e);
            }
            finally
            {
                IsLoading = false;
            }
        }

        protected void SwitchEnviornmentIfAccountIsWhitelisted(string email)
        {
            // Checked only for a non-empty email, because this protected method can be called
            // without the validation that DoLoginCommand runs first.
            if (!string.IsNullOrEmpty(email) && ApiConfigurationManager.IsSecondaryAccount(email))
            {
                Logger.Debug("Secondary account detected. Switching environment.");
                ApiConfigurationManager.LoadSecondaryConfiguration(assetLoader, settings);
            }
        }

        private async Task InitializeAppRealms()
        {
            try
            {
                Logger.Verbose("Initializing realms.");
                // If this request throws, appRealms keeps its previous value, so a still-null
                // value lets the next reconnect try again.
                appRealms = await RegisterTask(apiService.GetRealmsByAppId(featureConfigService.FeatureConfig.ComServerRegistrationAppId, BackNavigationCts.Token));
                // Registration is offered only when the feature is on and at least one realm came
                // back; on any failure it is turned off.
                IsRegistrationEnabled = featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.RegistrationEnabled) && appRealms.Any();
            }
            catch (Exception e)
            {
                // Registration stays off when realms cannot be loaded, even if the feature toggle
                // is on.
                IsRegistrationEnabled = false;
                Logger.Error($"Failed to load realms for appId: {featureConfigService.FeatureConfig.ComServerRegistrationAppId}", e);
            }
        }

        /// <summary>
        /// async void because it is an event handler; InitializeAppRealms catches its own
        /// exceptions, so none escape here.
        /// </summary>
        private async void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // Disconnect events are ignored; only a transition to connected can trigger loading.
            if (!e.IsConnected)
            {
                return;
            }

            // Realms are fetched once; after a successful load later reconnects do nothing.
            if (appRealms == null)
            {
                await InitializeAppRealms();
            }
        }

        /// <summary>
        /// The role claim is compared case-insensitively; a missing or unknown role counts as not
        /// super admin.
        /// </summary>
        private bool IsSuperAdminToken(string token)
        {
            // Reads the role claim from the token; for example "superadmin" matches SuperAdmin
            // because ignoreCase is true, and a numeric string also parses, since Enum.TryParse
            // accepts underlying values.
            var role = JwtUtils.GetValueFromAccessToken(token, "role");
            return role != null 
                && Enum.TryParse(role, true, out UserType userType) 
                && userType == UserType.SuperAdmin;
        }
    }
}
