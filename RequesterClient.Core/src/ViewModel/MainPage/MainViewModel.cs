/*
 * Drives the main page through its startup. It restores the account from cache, applies the chat
 * font setting, and then either runs the online startup sequence or, when offline, loads cached
 * data and waits for connectivity before going online. Initialize shares one TaskCompletionSource,
 * so overlapping calls wait for the run already in progress, while isInitialized stops
 * OnlineInitialization from running twice until a failure or Cleanup clears it. Account updates
 * from the account manager replace AccountModel and UserStatus. Each tab command records the
 * selected tab before navigating, and the NavigationTarget property maps that tab to a page.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using System.Threading.Tasks;
using TeleService.Shared.Types;
using SelmeVex.TeleService.RequesterClient.Core.Settings;
using Plugin.Settings.Abstractions;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using SelmeVex.TeleService.RequesterClient.Core.Conference;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.MainPage
{
    public class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// Receives LoginState.LoggedIn and the OnLogin call during initialization.
        /// </summary>
        private readonly IStatusManager statusManager;

        private readonly IAppInfo appInfo;
        private readonly INetworkManager networkManager;
        private readonly ISignalling signalManager;
        private readonly ISettings settings;
        private readonly IUISettings uiSettings;
        private readonly IRealmManager realmManager;
        private readonly IPushRegistration pushRegistration;
        private readonly IFeatureConfigService featureConfigService;
        private readonly IAccountManager accountManager;
        private readonly IGroupCallManager groupCallManager;

        /// <summary>
        /// Null until the cache or an account update supplies a model.
        /// </summary>
        private AccountModel accountModel;
        private UserStatus userStatus;
        /// <summary>
        /// Set at the start of OnlineInitialization, so a second call made while the first is still
        /// running returns at once. It is cleared on failure and in Cleanup.
        /// </summary>
        private bool isInitialized;
        private MainPageNavigationBarItemIndexes mainPageNavigationBarItemIndex;

        /// <summary>
        /// Completes with true after online startup and false on the offline path. In the offline
        /// case it completes before the cached loads start, so waiting callers resume early.
        /// </summary>
        private TaskCompletionSource<bool> initializeTaskCompletionSource;

        public SafeCommandAsync AvatarSelectedCommand { get; }
        public SafeCommandAsync IncidentViewSelected { get; }
        public SafeCommandAsync ContactViewSelected { get; }
        public SafeCommandAsync DocumentsViewSelected { get; }

        public MainPageNavigationBarItemIndexes SelectedNavigationBarItem
        {
            get => mainPageNavigationBarItemIndex;
            set => Set(ref mainPageNavigationBarItemIndex, value);
        }


        public UserStatus UserStatus
        {
            get => userStatus;
            set => Set(ref userStatus, value);
        }

        /// <summary>
        /// Derived from AccountModel, so UpdateAccountModel raises its change notification by hand.
        /// </summary>
        public string ProfileImageThumbnailUrl => AccountModel?.ProfileImageThumbnailUrl;

        public AccountModel AccountModel
        {
            get => accountModel;
            set => Set(ref accountModel, value);
        }

        public string Title => appInfo.AppName;

        /// <summary>
        /// For example, Contacts maps to MainPageContactsPage, and any tab value not listed falls
        /// back to MainPage.
        /// </summary>
        protected override NavigationTarget NavigationTarget
        {
            get
            {
                switch (SelectedNavigationBarItem)
                {
                    case MainPageNavigationBarItemIndexes.Incidents:
                        return NavigationTarget.MainPageIncidentsPage;
                    case MainPageNavigationBarItemIndexes.Contacts:
                        return NavigationTarget.MainPageContactsPage;
                    case MainPageNavigationBarItemIndexes.Documents:
                        return NavigationTarget.MainPageLibraryPage;
                    default:
                        return NavigationTarget.MainPage;
                }
            }
        }

        /// <summary>
        /// Also counts as current whenever the navigation service reports the plain MainPage, which
        /// is the fallback target for unlisted tab values.
        /// </summary>
        protected override bool IsCurrent =>
            base.IsCurrent || NavigationService.CurrentPage == NavigationTarget.MainPage;

        public MainViewModel(IDataManager manager, INavigationServiceAsync navigationService,
            ILogger logger, IDialogService dialogService, IAccountManager accountManager,
            INotificationManager notificationManager,
            IConnectivity connectivity, IDeviceManager deviceManager, IStatusManager statusManager, IFeatureConfigService featureConfigService, IAppInfo appInfo, INetworkManager networkManager, ISignalling signalManager, ISettings settings, IUISettings uISettings, IRealmManager realmManager, IPushRegistration pushRegistration, IMessenger messenger, IGroupCallManager groupCallManager)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.statusManager = statusManager;
            this.appInfo = appInfo;
            this.networkManager = networkManager;
            this.signalManager = signalManager;
            this.settings = settings;
            this.uiSettings = uISettings;
            this.realmManager = realmManager;
            this.pushRegistration = pushRegistration;
            this.groupCallManager = groupCallManager;
            this.featureConfigService = featureConfigService;
            this.accountManager = accountManager;

            // Routes accountManager's "AccountModelUpdated" event to OnUpdateAccountModel.
            RegisterEvent<AccountModel>("AccountModelUpdated", this.accountManager, OnUpdateAccountModel);

            AvatarSelectedCommand = new SafeCommandAsync(async () =>
                await navigationService.NavigateTo(NavigationTarget.ProfilePage));

            // Each tab command sets SelectedNavigationBarItem before navigating, so
            // NavigationTarget already reports the new tab while navigation runs.
            IncidentViewSelected = new SafeCommandAsync(async () =>
            {
                SelectedNavigationBarItem = MainPageNavigationBarItemIndexes.Incidents;
                await navigationService.NavigateTo(NavigationTarget.MainPageIncidentsPage);
            });
            ContactViewSelected = new SafeCommandAsync(
                async () =>
            {
                SelectedNavigationBarItem = MainPageNavigationBarItemIndexes.Contacts;
                await navigationService.NavigateTo(NavigationTarget.MainPageContactsPage);
            });
            DocumentsViewSelected = new SafeCommandAsync(async () =>
            {
                SelectedNavigationBarItem = MainPageNavigationBarItemIndexes.Documents;
                await navigationService.NavigateTo(NavigationTarget.MainPageLibraryPage);
            });
        }

        public override void Cleanup()
        {
            base.Cleanup();
            // Reverses the account and connectivity subscriptions. Clearing isInitialized lets the
            // next Initialize run the online setup again.
            MessengerInstance.Unregister<AccountModel>(this);
            Connectivity.ConnectivityChanged -= OnConnectivityChanged;
            mainPageNavigationBarItemIndex = MainPageNavigationBarItemIndexes.Incidents;
            isInitialized = false;
        }

        public override async Task Initialize(object parameter = null)
        {
            // Only a call that arrives while an earlier run is still pending waits for it. Once
            // that task has completed, whether true, false or faulted, a new call starts a fresh
            // run.
            if (initializeTaskCompletionSource != null && !initializeTaskCompletionSource.Task.IsCompleted)
            {
                await initializeTaskCompletionSource.Task;
                return;
            }

            initializeTaskCompletionSource = new TaskCompletionSource<bool>();

            try
            {
                await base.Initialize(parameter);

                // The loading flag is cleared right after base initialization, before the cache
                // and network work begins.
                IsLoading = false;

                await InitializeFromCache();
                statusManager.LoginState = LoginState.LoggedIn;
                // SetupAppearance reads accountModel.Id, so it runs after InitializeFromCache.
                SetupAppearance();

                if (featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.DiagnosticsMode))
                {
                    await SimpleIoc.Default.GetInstance<IDiagnosticsHelper>().ShowDiagnosticsNotification();
                }

                // Offline path: the shared task completes with false, and the connectivity handler
                // is attached so online setup runs once a connection appears.
                if (!Connectivity.IsConnected)
                {
                    initializeTaskCompletionSource.TrySetResult(false);

                    Connectivity.ConnectivityChanged += OnConnectivityChanged;
                    // Feature config, cached realms and the user id load concurrently, and OnLogin
                    // runs only after all three finish.
                    await Task.WhenAll(featureConfigService.LoadFeatureConfig(), realmManager.GetCachedRealms(), accountManager.GetUserId());
                    statusManager.OnLogin();
                    await networkManager.RefreshNetworkNotifications();
                    return;
                }

                // Online path: the shared task completes with true only after OnlineInitialization
                // returns.
                await OnlineInitialization();
                initializeTaskCompletionSource.TrySetResult(true);
            }
            catch (Exception e)
            {
                // A failed run completes the shared task too, so waiting callers get the failure
                // and a later call starts over.
                initializeTaskCompletionSource.TrySetException(e);
                throw;
            }
        }

        /// <summary>
        /// The cache is read only when no model exists yet, so a model already set by an update
        /// event is kept.
        /// </summary>
        public async Task InitializeFromCache()
        {
            if (AccountModel == null)
            {
                UpdateAccountModel(await accountManager.GetCachedAccountModel());
            }
        }

        internal void UpdateAccountModel(AccountModel newModel)
        {
            // A null model is ignored, leaving the current model and status unchanged.
            if (newModel == null)
                return;

            AccountModel = newModel;
            UserStatus = AccountModel.UserStatus;

            RaisePropertyChanged(nameof(ProfileImageThumbnailUrl));
        }

        void OnUpdateAccountModel(object sender, AccountModel newModel)
        {
            UpdateAccountModel(newModel);
        }

        /// <summary>
        /// Unsubscribes on the first connected event, so online setup is started once per offline
        /// period. The returned task is not awaited, and OnlineInitialization logs its own
        /// failures.
        /// </summary>
        void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (!e.IsConnected)
                return;

            Connectivity.ConnectivityChanged -= OnConnectivityChanged;
            OnlineInitialization();
        }

        void SetupAppearance()
        {
            // The key is per account, for example "ChatFontSizeSettings.42" for Id 42. A missing
            // key yields an empty string, which fails TryParse and selects Small.
            string chatFontSize = settings.GetValueOrDefault($"ChatFontSizeSettings.{accountModel.Id}", string.Empty);
            if (Enum.TryParse(chatFontSize, out Enums.ChatFontSize viewModelFontSize))
            {
                uiSettings.SetChatFontSize(viewModelFontSize);
            }
            else
            {
                uiSettings.SetChatFontSize(Enums.ChatFontSize.Small);
            }
        }

        async Task OnlineInitialization()
        {
            if (isInitialized)
                return;

            try
            {
                // Set before the first await, so a reentrant call returns immediately instead of
                // starting a second setup.
                isInitialized = true;
                // Feature config and realms load concurrently. After that come push registration,
                // the account data request (cancelled by back navigation), OnLogin, and finally
                // the signalling connection.
                await Task.WhenAll(featureConfigService.LoadFeatureConfig(), realmManager.LoadAndCacheRealms(CancellationToken.None));
                pushRegistration.Register();
                await accountManager.RequestAccountData(BackNavigationCancellationToken);
                statusManager.OnLogin();
                await signalManager.Connect();
                Logger.Verbose($"GroupCallManager ready with call state: {groupCallManager.CallState}");
            }
            catch (SignalException sigExc)
            {
                // A signalling failure is only logged and is not passed to HandleApiException.
                // Clearing the flag lets a later Initialize retry.
                isInitialized = false;
                Logger.Error(@"Signalling connection failed", sigExc);
            }
            catch (Exception exc)
            {
                // Any other failure also clears the flag and goes to HandleApiException after
                // logging.
                isInitialized = false;
                Logger.Error(@"Failed to initialize", exc);
                HandleApiException(exc);
            }

            // Runs after success and after either kind of failure.
            await networkManager.RefreshNetworkNotifications();
        }
    }
}
