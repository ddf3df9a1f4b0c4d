/*
 * Backs a diagnostics page where a tester can inspect and exercise the running client: push
 * registration, certificate pins, network and port reachability, proxy setup, the signalling
 * connection, audio and video settings, the API environment, the database version and the UI
 * language. Nearly every action is a command built in the constructor as a lambda that uses the
 * injected services or resolves collaborators from SimpleIoc.Default at run time. Results go into
 * backing fields, and PropertyChanged is raised for the computed display strings that read those
 * fields. Initialize fills the slower values in three independent try blocks. Several commands
 * reset shared HTTP services or swap container registrations, so their effects reach the whole
 * app, not just this page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Certificates;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;
using TeleService.Shared.Notifications;
using TeleService.Shared.Types;
using CallHandling = SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using IConnectivity = Plugin.Connectivity.Abstractions.IConnectivity;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Debug
{
    /// <summary>
    /// Commands use the base class's IsLoading flag as a busy marker. The network and port checks
    /// also use it as their CanExecute condition, so while one of them runs, neither can be started
    /// again.
    /// </summary>
    public class DebugViewModel : BaseNotificationViewModel
    {
        private readonly IAppInfo appInfo;
        private readonly IPushRegistration pushRegistration;
        private readonly ICertificatePinManager certificatePinManager;
        private readonly INetworkManager newtworkManager;
        private readonly IDatabaseManager databaseManager;
        private readonly ISignalling signalManager;
        private readonly IConference conference;
        private bool showOutsideApp;
        /// <summary>
        /// Shared by both notification commands. Each run increments it, so consecutive test
        /// notifications carry different ids and texts.
        /// </summary>
        private int debugNotificationCounter;
        /// <summary>
        /// Cached results of the last reachability and port checks. The NetworkInfo and PortInfo
        /// getters only read them and never run a check themselves.
        /// </summary>
        private bool isBusinessApiReachable;
        private bool isIdentityApiReachable;
        private bool isBusinessAPIPortOpen;
        private bool isIdentityAPIPortOpen;
        private string jiraBaseUrl;
        private string proxyInformation;
        private string httpMessageHandlerTestResults;
        private string webSyncChannel;
        private string webSyncMessage;
        private string lastMessage;
        /// <summary>
        /// Shown until GetOnlineStatusCommand has fetched a status.
        /// </summary>
        private string onlineStatus = "---";
        private string bindingKey = "key";
        private string bindingValue = "value";

        public ConnectionStats ConnectionStats
        {
            // Read straight from the conference on every access. Nothing in this class raises a
            // change notification for it.
            get { return conference.ConnectionStats; }
        }

        public ICommand ShowRemoteNotificationCommand { get; }
        public ICommand ShowLocalNotificationCommand { get; }
        public ICommand RefreshRegistrationCommand { get; }
        public ICommand ClearRegistrationCommand { get; }
        public ICommand ClearCertificatePinsCommand { get; }
        public ICommand RestoreCertificatePinsCommand { get; }
        public ICommand RefreshNetworkInfoCommand { get; }
        public ICommand CheckPortsCommand { get; }
        public ICommand ClearCredentialsCommand { get; }
        public ICommand ConnectCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ICommand OnlineStatusToAwayCommand { get; }
        public ICommand OnlineStatusToAvailableCommand { get; }
        public ICommand ManualStatusToAwayCommand { get; }
        public ICommand ManualStatusToAvailableCommand { get; }
        public ICommand GetOnlineStatusCommand { get; }
        public ICommand BindCommand { get; }
        public ICommand UnbindCommand { get; }
        public ICommand SubscribeCommand { get; }
        public ICommand UnsubscribeCommand { get; }
        public ICommand PublishCommmand { get; }
        public ICommand JoinCommand { get; }
        public ICommand LeaveCommand { get; }
        public ICommand CrashCommand { get; }
        public ICommand ShowConferencePageCommand { get; }
        public ICommand TestDeepLinksCommand { get; }
        public ICommand RefreshProxyInformationCommand { get; }
        public ICommand RequestProxyCredentialsCommand { get; }
        public ICommand ClearProxyCredentialsCommand { get; }
        public ICommand BenchmarkHttpHandlerCommand { get; }
        public ICommand ChangeDbVersionCommand { get; }
        public ICommand UpdateApiConfigurationCommand { get; }
        public ICommand OpenLogFileFolderCommand { get; }
        public SafeCommandAsync<CultureInfo> UpdateLanguageCommand { get; }
        public SafeCommandAsync DeleteTokenCommand { get; }
        public SafeCommandAsync TryConfigCommand { get; }

        public string OnlineStatus
        {
            get { return onlineStatus; }
            set { Set(ref onlineStatus, value); }
        }

        public string BindingKey
        {
            get { return bindingKey; }
            set { Set(ref bindingKey, value); }
        }

        public string BindingValue
        {
            get { return bindingValue; }
            set { Set(ref bindingValue, value); }
        }

        public string WebSyncChannel
        {
            get { return webSyncChannel; }
            set { Set(ref webSyncChannel, value); }
        }

        public string WebSyncMessage
        {
            get { return webSyncMessage; }
            set { Set(ref webSyncMessage, value); }
        }

        public string LastMessage
        {
            // A null backing value is shown as a placeholder text rather than an empty string.
            get { return lastMessage ?? "No Message received"; }
            set { Set(ref lastMessage, value); }
        }

        public string JiraBaseUrl
        {
            get { return jiraBaseUrl; }
            set { Set(ref jiraBaseUrl, value); }
        }

        public AudioConfig AudioConfig
        {
            // Every access goes to the shared AudioConfig.Current, so changes made here apply
            // wherever that instance is used.
            get { return AudioConfig.Current; }
        }

        public string AudioBitrate
        {
            get { return AudioConfig.EncoderBitrate.ToString(); }
            set
            {
                // Input that does not parse as an integer is ignored and leaves the bitrate
                // unchanged. For example, "24000" sets 24000, while "24k" is dropped and the
                // getter still returns the old value.
                if (int.TryParse(value, out int bitrate))
                {
                    AudioConfig.EncoderBitrate = bitrate;
                }
            }
        }

        public string AudioFecThreshold
        {
            get { return AudioConfig.FecThreshold.ToString(); }
            set
            {
                // Same rule as the bitrate: only integer text replaces the threshold.
                if (int.TryParse(value, out int threshold))
                {
                    AudioConfig.FecThreshold = threshold;
                }
            }
        }

        public VideoConfig SelectedVideoConfig
        {
            get { return VideoConfig.Current; }
            set
            {
                // A null selection is ignored, so the static current configuration is never
                // cleared from here. The notification is raised manually because no backing field
                // goes through Set.
                if (value != null)
                {
                    VideoConfig.Current = value;
                    RaisePropertyChanged(nameof(SelectedVideoConfig));
                }
            }
        }

        public string ProxyInformation
        {
            get { return proxyInformation; }
            private set { Set(ref proxyInformation, value); }
        }

        public string HttpMessageHandlerTestResults
        {
            get { return httpMessageHandlerTestResults; }
            private set { Set(ref httpMessageHandlerTestResults, value); }
        }

        protected override NavigationTarget NavigationTarget => NavigationTarget.DebugPage;

        /// <summary>
        /// One zero-size, zero-rate entry comes first. After it, each resolution is listed twice,
        /// at 15 and at 30 as the second constructor argument.
        /// </summary>
        public VideoConfig[] VideoConfigurations { get; } =
        {
            new VideoConfig(Size.Zero, 0),

            new VideoConfig(new Size(320, 240), 15),
            new VideoConfig(new Size(320, 240), 30),

            new VideoConfig(new Size(640, 360), 15),
            new VideoConfig(new Size(640, 360), 30),

            new VideoConfig(new Size(640, 480), 15),
            new VideoConfig(new Size(640, 480), 30),

            new VideoConfig(new Size(768, 432), 15),
            new VideoConfig(new Size(768, 432), 30),

            new VideoConfig(new Size(800, 600), 15),
            new VideoConfig(new Size(800, 600), 30),

            new VideoConfig(new Size(1024, 576), 15),
            new VideoConfig(new Size(1024, 576), 30),

            new VideoConfig(new Size(1024, 768), 15),
            new VideoConfig(new Size(1024, 768), 30),

            new VideoConfig(new Size(1280, 720), 15),
            new VideoConfig(new Size(1280, 720), 30),
        };

        public DebugViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IAppInfo appInfo,

            IPushRegistration pushRegistration,
            ICertificatePinManager certificatePinManager,
            INetworkManager newtworkManager,
            IFeatureConfigService featureConfigService,
            IDatabaseManager databaseManager,
            ISignalling signalManager,
            IConference conference,
            IMessenger messenger) : base(
            manager,
            navigationService,
            logger,
            dialogService,
            notificationManager,
            connectivity,
            deviceManager,
            messenger)
        {
            this.appInfo = appInfo;
            this.pushRegistration = pushRegistration;
            this.certificatePinManager = certificatePinManager;
            this.newtworkManager = newtworkManager;
            FeatureConfigService = featureConfigService;
            this.databaseManager = databaseManager;
            this.signalManager = signalManager;
            this.conference = conference;

            // Resolves the file access service on each run and opens its app folder.
            OpenLogFileFolderCommand = new SafeCommandAsync(async () =>
            {
                var fileAccess = SimpleIoc.Default.GetInstance<IFileAccess>();
                await fileAccess.OpenFolder(fileAccess.AppFolder);
            });

            // Builds a JSON key/value payload, as a push carries it, and parses it with
            // RemoteNotification.Factory. It uses the first cached incident and its first
            // participant; with no cached incident both values render as empty. The counter serves
            // as notification id, message text and message id, so each test message differs.
            ShowRemoteNotificationCommand = new SafeCommandAsync<NotificationType>(async (type) =>
            {
                debugNotificationCounter++;
                var incident = (await SimpleIoc.Default.GetInstance<IDataManager>().GetCachedIncidents()).FirstOrDefault();
                var incidentId = incident?.Id;
                Guid? participantId = incident?.ParticipantIds?.FirstOrDefault();
                var message = JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    { NotificationKeys.KeyPathType, $"{(int)type}" },
                    { NotificationKeys.KeyPathId, $"{debugNotificationCounter}" },
                    { NotificationKeys.KeyPathIncidentId, $"{incidentId}" },
                    { NotificationKeys.KeyPathUserName, "Jon Snow" },
                    { NotificationKeys.KeyPathMessage, $"{debugNotificationCounter}" },
                    { NotificationKeys.KeyPathMessageId, $"{debugNotificationCounter}" },
                    { NotificationKeys.KeyPathUserId, $"{participantId}" }
                });
                var notification =
                    RemoteNotification.Factory.FromJsonDataPayload(message);

                // Types that users never see are rejected with a warning, because showing them
                // would have no visible effect.
                if (!notification.NeedsDisplay)
                {
                    await DialogService.ShowSingleButtonDialog(
                        $"The selected message type {type} is not displayed to users. Please select a different one.",
                        "Warning");
                }
                else if (ShowOutsideApp)
                {
                    if (DeviceManager.IsIOS)
                    {
                        await DialogService.ShowSingleButtonDialog(
                            $"Local notifications on iOS can only be shown if app is in background. Please press ok and quickly move your app to background to see the notification.",
                            "Warning");
                        // The three-second pause after the dialog gives the tester time to put the
                        // app in the background before the local notification fires on iOS.
                        await Task.Delay(3000);
                    }
                    SimpleIoc.Default.GetInstance<ILocalNotificationHelper>().ShowAsLocalNotification(notification);
                }
                else
                {
                    await SimpleIoc.Default.GetInstance<INotificationManager>().HandleNotification(notification);
                }
            });
            ShowLocalNotificationCommand = new SafeCommandAsync<LocalAppNotificationType>(async (type) =>
            {
                var message = string.Empty;
                debugNotificationCounter++;
                // Two alternative texts. The counter picks between them: an even count uses the
                // compatible text and an odd count the incompatible one. For example, counter 3
                // gives 3 % 2 = 1, which is the incompatible text.
                var callVersionTexts = new[]
                    {AppResources.CallCompatibleVersionFeaturesEnabled, AppResources.CallIncompatibleVersionFeaturesDisabled};
                // Types without a case here keep the empty message.
                switch (type)
                {
                    case LocalAppNotificationType.ReadOnlyIncident:
                        message = AppResources.ReadOnlyNotificationPendingIncident;
                        break;
                    case LocalAppNotificationType.System:
                        message = AppResources.NoIncidentMessage;
                        break;
                    case LocalAppNotificationType.ModeratorAssigned:
                        message = AppResources.ModeratorAssignedSelf;
                        break;
                    case LocalAppNotificationType.WaitForVideoPermission:
                        message = AppResources.RequestViewPermissionWaitingForModerator;
                        break;
                    case LocalAppNotificationType.VideoPermissionRequest:
                        message = AppResources.RequestVideoPermissionNotificationText;
                        break;
                    case LocalAppNotificationType.CallVersionCompatibility:
                        message = callVersionTexts[debugNotificationCounter % callVersionTexts.Length];
                        break;
                    case LocalAppNotificationType.FreezeImageRequest:
                        message = AppResources.FreezeStreamRequestedByModeratorMessage;
                        break;
                    case LocalAppNotificationType.UnfreezeImageRequest:
                        message = AppResources.UnfreezeStreamRequestedByModeratorMessage;
                        break;
                    case LocalAppNotificationType.ActiveCall:
                        message = AppResources.ActiveCallNotificationMessage;
                        break;
                }

                // Every local type goes through HandleNotification with an empty second argument
                // and the chosen message.
                await SimpleIoc.Default.GetInstance<INotificationManager>().HandleNotification(
                    new LocalAppNotification(type, "",
                    message));
            });
            RefreshRegistrationCommand = new SafeCommandAsync(async () =>
            {
                IsLoading = true;
                await this.pushRegistration.Register();
                // PushToken and Registration are computed from the registration service on each
                // read, so after registering they only need a change notification.
                RaisePropertyChanged(nameof(PushToken));
                RaisePropertyChanged(nameof(Registration));
                IsLoading = false;
            });
            ClearRegistrationCommand = new SafeCommandAsync(async () =>
            {
                IsLoading = true;
                await this.pushRegistration.Unregister();
                RaisePropertyChanged(nameof(PushToken));
                RaisePropertyChanged(nameof(Registration));
                IsLoading = false;
            });
            ClearCertificatePinsCommand = new SafeCommandAsync(async () =>
            {
                IsLoading = true;
                await this.certificatePinManager.ClearAllPins();
                // Clearing pins is followed by a reset of the HTTP manager, the identity and API
                // services, and the default proxy credentials. After that the pin list is
                // refreshed and a token refresh is requested from the reset manager.
                ResetHttpManagerAndClients();
                IsLoading = false;
                RaisePropertyChanged(nameof(CertificatePins));

                await SimpleIoc.Default.GetInstance<IHttpManager>().RefreshToken();
            });
            RestoreCertificatePinsCommand = new RelayCommand(() =>
            {
                // Synchronous counterpart to the clear command. It re-initializes pinning and
                // refreshes the displayed pin list, but does not reset any clients.
                this.certificatePinManager.InitializeCertificatePinning();
                RaisePropertyChanged(nameof(CertificatePins));
            });
            RefreshNetworkInfoCommand = new SafeCommandAsync(async () =>
                {
                    try
                    {
                        IsLoading = true;

                        // Both reachability checks start before either is awaited, so they run
                        // concurrently. Reading Result after WhenAll does not block because both
                        // tasks are already complete.
                        var businessApiTask = Connectivity.IsBusinessApiReachable(Logger);
                        var identityApiTask = Connectivity.IsIdentityApiReachable(Logger);
                        await Task.WhenAll(businessApiTask, identityApiTask);
                        isBusinessApiReachable = businessApiTask.Result;
                        isIdentityApiReachable = identityApiTask.Result;
                        RaisePropertyChanged(nameof(NetworkInfo));
                    }
                    catch (Exception e)
                    {
                        // Failures are shown to the tester. The finally block clears the busy flag
                        // whether or not the checks succeed.
                        await DialogService.ShowError("Failed to refresh network info: " + e.Message);
                    }
                    finally
                    {
                        IsLoading = false;
                    }
                },
                () => !IsLoading);
            CheckPortsCommand = new SafeCommandAsync(async () =>
                {
                    try
                    {
                        IsLoading = true;
                        var setup = SimpleIoc.Default.GetInstance<ITcpSetup>();
                        // The TCP proxy setup runs before the port probes are started.
                        setup.SetupTcpProxy();
                        // Each probe gets a 2000 ms timeout, and the two run concurrently.
                        var isBusinessApiPortOpenTask = CheckIfPortIsOpen(setup, ApiConfigurationManager.BusinessServiceUrl, 2000);
                        var isIdentityApiPortOpenTask = CheckIfPortIsOpen(setup, ApiConfigurationManager.IdentityServiceUrl, 2000);
                        await Task.WhenAll(isBusinessApiPortOpenTask, isIdentityApiPortOpenTask);
                        isIdentityAPIPortOpen = isIdentityApiPortOpenTask.Result;
                        isBusinessAPIPortOpen = isBusinessApiPortOpenTask.Result;
                    }
                    finally
                    {
                        // PortInfo is raised even when a probe throws. The display then shows
                        // whatever flags were last stored. This block has no catch, so the
                        // exception continues to the command.
                        RaisePropertyChanged(nameof(PortInfo));
                        IsLoading = false;
                    }
                },
                () => !IsLoading);

          
            TryConfigCommand = new SafeCommandAsync(() =>
            {
                // Sets up conference logging, then leaves for the incidents page.
                SimpleIoc.Default.GetInstance<IConference>().SetLogger();
                return NavigationService.NavigateTo(NavigationTarget.MainPageIncidentsPage);
            });

            UpdateLanguageCommand = new SafeCommandAsync<CultureInfo>((cultureInfo) =>
            {
                // Only the current thread's culture and UI culture change. Navigating to the
                // safety instructions page then shows a page rendered in the new language.
                Thread.CurrentThread.CurrentCulture = cultureInfo;
                Thread.CurrentThread.CurrentUICulture = cultureInfo;
                return NavigationService.NavigateTo(NavigationTarget.SafetyInstructionPage);
            });

            ClearCredentialsCommand = new SafeCommandAsync(async () =>
            {
                try
                {
                    var credentialsManager = SimpleIoc.Default.GetInstance<ICredentialsManager>();
                    var accountname = credentialsManager.GetCredentials()?.AccountName;
                    // Credentials are deleted only when an account name is stored. The success
                    // dialog appears either way.
                    if (!string.IsNullOrEmpty(accountname))
                    {
                        credentialsManager.DeleteCredentials(accountname);
                    }
                    await DialogService.ShowSingleButtonDialog("Credentials deleted!", "Success");
                }
                catch (Exception ex)
                {
                    await DialogService.ShowError("Error: " + ex.Message);
                }
            });
            DeleteTokenCommand = new SafeCommandAsync(() =>
            {
                // Resets only the HTTP manager. The identity and API services are not reset here.
                SimpleIoc.Default.GetInstance<IHttpManager>().Reset();
                return DialogService.ShowSingleButtonDialog("Token reset!", "Success");
            });

            // Removed again in Cleanup.
            Connectivity.ConnectivityTypeChanged += OnConnectivityTypeChanged;
            ConnectCommand = new SafeCommandAsync(async () =>
            {
                try
                {
                    await this.signalManager.Connect();
                }
                catch (Exception exc)
                {
                    // Connection errors are only logged at debug level. The tester gets no dialog.
                    this.Logger.Debug("Test Catch of " + exc.Message);
                }
            });
            DisconnectCommand = new SafeCommandAsync(async () =>
            {
                try
                {
                    await this.signalManager.Disconnect();
                }
                catch (Exception exc)
                {
                    this.Logger.Debug("Test Catch of " + exc.Message);
                }
            });
            OnlineStatusToAwayCommand = new SafeCommandAsync(async () =>
            {
                // The two client-status commands send true for away and false for available. The
                // manual-status pair below uses the same convention through a separate call.
                await this.signalManager.UpdateClientAwayStatus(true);
            });
            OnlineStatusToAvailableCommand = new SafeCommandAsync(async () =>
            {
                await this.signalManager.UpdateClientAwayStatus(false);
            });
            ManualStatusToAwayCommand = new SafeCommandAsync(async () =>
            {
                await this.signalManager.UpdateUserManualAwayStatus(true);
            });
            ManualStatusToAvailableCommand = new SafeCommandAsync(async () =>
            {
                await this.signalManager.UpdateUserManualAwayStatus(false);
            });
            GetOnlineStatusCommand = new SafeCommandAsync(async () =>
            {
                var userStatus = await this.signalManager.GetClientStatus();
                // The status is shown through its ToString form.
                OnlineStatus = userStatus.ToString();
            });
            BindCommand = new SafeCommandAsync(async () =>
            {
                // Binds a single key/value pair taken from the two editable fields. Unbind below
                // removes it by key only.
                var metadata = new[] { Tuple.Create(BindingKey, BindingValue) };
                await this.signalManager.Bind(metadata);
            });
            UnbindCommand = new SafeCommandAsync(async () =>
            {
                var metadata = new[] { BindingKey };
                await this.signalManager.Unbind(metadata);
            });
            UnsubscribeCommand = new SafeCommandAsync(async () =>
            {
                try
                {
                    await this.signalManager.Unsubscribe(WebSyncChannel);
                }
                catch (Exception exc)
                {
                    this.Logger.Debug("Test Catch of " + exc.Message);
                }
            });
            PublishCommmand = new SafeCommandAsync(async () =>
            {
                try
                {
                    // The message text is serialized as JSON before publishing, so it is sent as a
                    // quoted JSON string. For example, hi becomes "hi" including the quotes. The
                    // third argument is always empty.
                    await this.signalManager.Publish(WebSyncChannel, JsonConvert.SerializeObject(this.WebSyncMessage), "");
                }
                catch (Exception exc)
                {
                    this.Logger.Debug("Test Catch of " + exc.Message);
                }
            });

            // Every connection state change refreshes the displayed signalling state, which is the
            // signalling manager's ToString output.
            this.signalManager.ConnectionChanged += (sender, state) =>
            {
                RaisePropertyChanged(nameof(WebSyncSignalingState));
            };

            // Built as a plain RelayCommand, so the thrown exception leaves Execute instead of
            // going through the safe command wrapper.
            CrashCommand = new RelayCommand(() =>
            {
                throw new Exception("Test crash triggered from debug page.");
            });
            ShowConferencePageCommand = new SafeCommandAsync(() =>
            {
                return NavigationService.NavigateTo(NavigationTarget.ConferencePage);
            });

            TestDeepLinksCommand = new SafeCommand(() =>
            {
                DeviceManager.OpenUrl("https://buildstorage.example/$web/deeplinks.html");
            });

            RequestProxyCredentialsCommand = new SafeCommandAsync(async () =>
            {
                var credentials = await SimpleIoc.Default.GetInstance<ICredentialsManager>().RequestProxyCredentials();
                // The clients are reset only when the dialog returns credentials. The proxy status
                // is re-checked either way.
                if (credentials != null)
                {
                    ResetHttpManagerAndClients();
                }

                await UpdateProxyInformation();
            });

            ClearProxyCredentialsCommand = new SafeCommandAsync(async () =>
            {
                // Deleting proxy credentials always resets the HTTP clients before the proxy check
                // runs again.
                SimpleIoc.Default.GetInstance<ICredentialsManager>().DeleteProxyCredentials();
                ResetHttpManagerAndClients();
                await UpdateProxyInformation();
            });
            RefreshProxyInformationCommand = new SafeCommandAsync(async () =>
            {
                await UpdateProxyInformation();
            });

            BenchmarkHttpHandlerCommand = new SafeCommandAsync(async () =>
            {
                // A non-cached instance is requested only to learn which handler type is currently
                // registered.
                var currentHandlerType = SimpleIoc.Default.GetInstanceWithoutCaching<HttpMessageHandler>().GetType();
                HttpMessageHandlerTestResults = $"Current handler: {currentHandlerType.Name}\n";
                await BenchmarkGetIncidents(10);

                // When the current handler already is the managed HttpClientHandler there is
                // nothing to compare it with, so only one benchmark of 10 runs is done.
                if (typeof(HttpClientHandler) == currentHandlerType)
                    return;

                // Temporarily replaces the container's HttpMessageHandler registration with
                // HttpClientHandler and resets the API service before measuring again.
                SimpleIoc.Default.Unregister<HttpMessageHandler>();
                SimpleIoc.Default.Register<HttpMessageHandler, HttpClientHandler>();
                SimpleIoc.Default.GetInstance<IApiService>().Reset();
                HttpMessageHandlerTestResults += $"Managed handler: {typeof(HttpClientHandler).Name}\n";
                await BenchmarkGetIncidents(10);

                SimpleIoc.Default.Unregister<HttpMessageHandler>();
                // Restores the original handler type through a factory. Activator.CreateInstance
                // needs a public parameterless constructor on that type.
                SimpleIoc.Default.Register(() => (HttpMessageHandler)Activator.CreateInstance(currentHandlerType));
                SimpleIoc.Default.GetInstance<IApiService>().Reset();
            });

            UpdateApiConfigurationCommand = new SafeCommandAsync<KeyValuePair<string, string>>(async (selectedEnvironment) =>
            {
                // An empty key means no environment was picked, and the command does nothing.
                if(string.IsNullOrEmpty(selectedEnvironment.Key))
                {
                    return;
                }
                var account = await SimpleIoc.Default.GetInstance<IAccountManager>().GetCachedAccountModel();
                // When the user is signed in, a confirmation dialog decides the flag. A declining
                // answer sets it and the command stops; a confirming answer clears it and the
                // switch goes ahead. A signed-out user is never asked.
                var resetAccount = account.IsAuthenticated;
                if (resetAccount)
                {
                    resetAccount = await DialogService.ShowTwoButtonDialog($"Switching environments to '{selectedEnvironment.Value}' will log the user out.", "Log out warning") == false;
                }           
                if (resetAccount)
                {
                    return;
                }

                if (account.IsAuthenticated)
                {
                    // A signed-in user is logged out first, and only then is the new environment
                    // configuration stored in settings.
                    await SimpleIoc.Default.GetInstance<ILogoutService>().LogoutAsync();
                    ApiConfigurationManager.SetApiConfiguration(selectedEnvironment.Key, SimpleIoc.Default.GetInstance<Plugin.Settings.Abstractions.ISettings>());
                }
                else
                {
                    // Without a session the new configuration is stored right away. The displayed
                    // URLs and environment identifier are refreshed and the HTTP clients are
                    // reset.
                    ApiConfigurationManager.SetApiConfiguration(selectedEnvironment.Key, SimpleIoc.Default.GetInstance<Plugin.Settings.Abstractions.ISettings>());
                    RaisePropertyChanged(nameof(EnvironmentInfo));
                    _ = EnvironmentInfo;
                    EnvironmentIdentifier = ApiConfigurationManager.CurrentEnvironment;
                    RaisePropertyChanged(nameof(EnvironmentIdentifier));
                    ResetHttpManagerAndClients();
                }
            });

            // Connectivity changes re-run the network check through OnConnectivityChanged.
            RegisterConnectivityEvent(OnConnectivityChanged);

            ChangeDbVersionCommand =
                new SafeCommandAsync<string>(async (versionString) =>
                {
                    // Text that is not an integer is ignored. Otherwise the stored version is set
                    // and read back for display, and the tester is told to restart the app.
                    if (int.TryParse(versionString, out int version))
                    {
                        await SimpleIoc.Default.GetInstance<IRepository>().SetDbVersion(version);
                        await GetCurrentDbVersion();
                        await DialogService.ShowSingleButtonDialog(
                            "Please reopen the app to trigger the database update.", "App restart");
                    }
                });
        }

        private Task<bool> CheckIfPortIsOpen(SelmeVex.TeleService.RequesterClient.Core.Common.ITcpSetup tcpSetup, string uriString, int timeoutInMs)
        {
            // Only "turn:" and "stun:" prefixes count as UDP, and the probe is asked for TCP
            // exactly when they are absent. "turns:" does not start with "turn:", so it is probed
            // over TCP.
            bool isUdp = (uriString.StartsWith("turn:") || uriString.StartsWith("stun:"));
            var uri = new Uri(uriString.Replace("turn:", "http://").Replace("turns:", "https://").Replace("stun:", "http://"));
            try
            {
                // Only exceptions thrown synchronously by the probe call are caught here and
                // reported as a closed port. A fault inside the returned task reaches the awaiting
                // caller.
                return tcpSetup.CheckIfPortIsOpen(uri, !isUdp, timeoutInMs);
            }
            catch (Exception e)
            {
                this.Logger.Error($"Port check fialed for {uri}", e);
                return Task.FromResult(false);
            }
        }

        public string WebSyncSignalingState
        {
            get
            {
                // Uses the signalling manager's own ToString as the state text.
                return signalManager.ToString();
            }
        }

        public async override Task Initialize(object parameter = null)
        {
            // The base initialization runs first. After it, three separate try blocks follow, so a
            // failure in one group does not skip the others.
            await base.Initialize(parameter);
            try
            {
                // Loads the value that NavigateBack saves, with an empty string as the default.
                JiraBaseUrl = SimpleIoc.Default.GetInstance<Plugin.Settings.Abstractions.ISettings>().GetValueOrDefault(nameof(JiraBaseUrl), string.Empty);
                EnvironmentIdentifier = ApiConfigurationManager.CurrentEnvironment.ToString();
                RaisePropertyChanged(nameof(EnvironmentIdentifier));
                // The feature configuration is serialized as indented JSON on a pool thread. The
                // string property has a plain setter, so the change is raised explicitly.
                FeatureConfigString = await Task.Run(() => JsonConvert.SerializeObject(FeatureConfigService.FeatureConfig, Formatting.Indented));
                RaisePropertyChanged(nameof(FeatureConfigString));
                // Within this try block a failure in any step skips every later step of the block,
                // such as the audio input or language list.
                await GetCurrentDbVersion();
                {
                    // Resolves the conference from the container into a local variable that
                    // shadows the injected field. When no audio input media exists, AudioInputs
                    // stays null.
                    IConference conference = SimpleIoc.Default.GetInstance<IConference>();
                    if (conference.AudioInputMedia != null)
                    {
                        MediaDevice[] audioInputs = await conference.AudioInputMedia.GetAvailableInputs();
                        AudioInputs = audioInputs.Select(o => o.Name).ToArray();
                        RaisePropertyChanged(nameof(AudioInputs));
                    }
                }

                AvailableLanguages = await GetAvailableLanguages();
                RaisePropertyChanged(nameof(AvailableLanguages));
            }
            catch (Exception e)
            {
                Logger.Error("", e);
                // Only this first group shows a dialog when it fails. The assembly and proxy
                // groups below only log their errors.
                await DialogService.ShowError("Resolve environment failed");
            }
            try
            {
                // Lists the loaded assemblies sorted by name, after a header line with their count
                // and a dashed rule. Each entry reads as name, " v", version.
                var assemblies = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName()).OrderBy(a => a.Name).ToList();
                var sb = new StringBuilder(string.Format("Total loaded assemblies: {0}", assemblies.Count));
                sb.AppendLine();
                sb.AppendLine("-------------------------");
                foreach (var item in assemblies)
                {
                    sb.AppendLine(string.Format("{0} v{1}", item.Name, item.Version));
                }
                AssemblyInfo = sb.ToString();
                RaisePropertyChanged(nameof(AssemblyInfo));
            }
            catch (Exception e)
            {
                Logger.Error("", e);
            }
            try
            {
                await UpdateProxyInformation();
            }
            catch (Exception e)
            {
                Logger.Error("", e);
            }
        }

        public string AssemblyInfo { get; private set; }
        public string[] AudioInputs { get; private set; }

        public KeyValuePair<string, string>[] EnvironmentsSelection
        {
            get
            {
                // Union also drops key/value pairs that appear in both sources, so each
                // environment appears only once.
                return Environments.EnvironmentDisplayStrings.Union(SelmeVex.TeleService.RequesterClient.Core.Common.Environments.LocalHostnames).ToArray();
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
            // Detaches the connectivity handler added in the constructor so it does not keep
            // raising on this view model after cleanup.
            Connectivity.ConnectivityTypeChanged -= OnConnectivityTypeChanged;
        }

        public override Task NavigateBack()
        {
            // Saves the edited JiraBaseUrl before leaving; Initialize reads it back on the next
            // visit.
            SimpleIoc.Default.GetInstance<Plugin.Settings.Abstractions.ISettings>().AddOrUpdateValue(nameof(JiraBaseUrl), JiraBaseUrl);
            // With diagnostics mode enabled, the diagnostics notification is shown when leaving
            // the page.
            if (FeatureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.DiagnosticsMode))
            {
                SimpleIoc.Default.GetInstance<IDiagnosticsHelper>().ShowDiagnosticsNotification();
            }
            return base.NavigateBack();
        }

        internal override Task OnNotificationReceived(Notification notification)
        {
            // While this page is active, notifications carrying the diagnostics mode message are
            // swallowed; all others go to the base handler.
            if (notification.Message.Equals(AppResources.DiagnosticsModeNotificationMessage))
            {
                return Task.CompletedTask;
            }
            return base.OnNotificationReceived(notification);
        }

        public IList<NotificationType> RemoteNotificationTypes
        {
            get
            {
                // Excludes Unknown. Distinct removes repeats that Enum.GetValues returns when
                // several enum names share one underlying value.
                return ((NotificationType[])Enum.GetValues(typeof(NotificationType)))
                .Where(e => e != NotificationType.Unknown).Distinct().ToList();
            }
        }

        public IList<LocalAppNotificationType> LocalNotificationTypes
        {
            get
            {
                return ((LocalAppNotificationType[])Enum.GetValues(typeof(LocalAppNotificationType)))
                .ToList();
            }
        }

        public bool ShowOutsideApp
        {
            get { return showOutsideApp; }
            set { Set(ref showOutsideApp, value); }
        }

        /// <summary>
        /// Read from the database manager on each access.
        /// </summary>
        public int MinimumDbVersion => databaseManager.MinimumDatabaseVersion;

        public int CurrentDbVersion { get; private set; }


        public string Version
        {
            get
            {
                // The app version is followed on a new line by the assembly's informational
                // version. When that attribute is absent, the second line is empty.
                return
                    $"{appInfo.AppVersion}{Environment.NewLine}{GetType().GetTypeInfo().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion}";
            }
        }

        public string PushToken
        {
            get
            {
                // Two lines: the platform push token, then the VoIP token.
                return
                    $"{SimpleIoc.Default.GetInstance<IPushRegistration>().PlatformPushToken}\n" +
                    $"{SimpleIoc.Default.GetInstance<IPushRegistration>().PlatformVoipToken}";
            }
        }

        public string Registration
        {
            get
            {
                return SimpleIoc.Default.GetInstance<IPushRegistration>().PushRegistrationId;
            }
        }

        public string EnvironmentInfo
        {
            get
            {
                // Produces two "name: value" lines, identity URL first and business URL second,
                // joined by the platform newline.
                return new Dictionary<string, string>() {
                    {nameof(ApiConfigurationManager.IdentityServiceUrl),$"{ApiConfigurationManager.IdentityServiceUrl}" },
                    {nameof(ApiConfigurationManager.BusinessServiceUrl), $"{ApiConfigurationManager.BusinessServiceUrl}" },
                    }.Select(x => x.Key + ": " + x.Value).Aggregate((x, y) => x + Environment.NewLine + y);
            }
        }

        public string EnvironmentIdentifier { get; private set; }

        public override bool IsBackButtonVisible => true;

        public List<CultureInfo> AvailableLanguages { get; private set; }

        public string CertificatePins
        {
            get
            {
                // One line per pin in the form "PublicKey : Subject Issuer". With no pins the
                // result is empty.
                var builder = new StringBuilder();
                foreach (var pair in certificatePinManager.GetCertificatePins())
                {
                    builder.AppendLine($"{pair.PublicKey} : {pair.Subject} {pair.Issuer}");
                }
                return builder.ToString();
            }
        }

        private void OnConnectivityChanged(object o, ConnectivityChangedEventArgs connectivityChangedEventArgs)
        {
            // Starts the reachability check, which raises NetworkInfo again when it finishes. The
            // raise below updates the values read directly from the network manager.
            RefreshNetworkInfoCommand.Execute(null);
            RaisePropertyChanged(nameof(NetworkInfo));
        }

        public string NetworkInfo
        {
            get
            {
                // Mixes live values from the network manager and connectivity plugin with the
                // reachability flags stored by the last check.
                return $"Internet connection available: {newtworkManager.IsConnected}{Environment.NewLine}" +
               $"Identity service reachable: {isIdentityApiReachable}{Environment.NewLine}" +
               $"Business/Signaling service reachable: {isBusinessApiReachable}{Environment.NewLine}" +
               $"Signaling connection active (requires login): {newtworkManager.IsSignallingConnected}{Environment.NewLine}{Environment.NewLine}" +
               $"Connection type: {newtworkManager.ConnectionType}{Environment.NewLine}" +
               "Available connection types: " + GetAllActiveConnectionTypes() + Environment.NewLine;
            }
        }

        public int? TenantId => SimpleIoc.Default.GetInstance<IHttpManager>().TenantId;

        public string PortInfo
        {
            get
            {
                // Ports come from the parsed service URLs. A URL without an explicit port reports
                // its scheme's default, for example 443 for https.
                return $"Identity API port {new Uri(ApiConfigurationManager.IdentityServiceUrl).Port}: {isIdentityAPIPortOpen}{Environment.NewLine}" +
                $"Business/Signalling API port {new Uri(ApiConfigurationManager.BusinessServiceUrl).Port}: {this.isBusinessAPIPortOpen}{Environment.NewLine}";
            }
        }

        private string GetAllActiveConnectionTypes()
        {
            var activeConnectionsBuilder = new StringBuilder();
            foreach (var connection in Connectivity.ConnectionTypes)
            {
                // Each type is followed by a space, so the list keeps a trailing space, and it is
                // empty when no type is reported.
                activeConnectionsBuilder.Append($"{connection} ");
            }

            return activeConnectionsBuilder.ToString();
        }

        private void OnConnectivityTypeChanged(object o, ConnectivityTypeChangedEventArgs connectivityTypeChangedEventArgs)
        {
            // Only a change notification is raised here. No reachability check runs for a
            // connection type change.
            RaisePropertyChanged(nameof(NetworkInfo));
        }

        public string FeatureConfigString { get; set; }
        public IFeatureConfigService FeatureConfigService { get; }

        private async Task UpdateProxyInformation()
        {
            // Overwrites any earlier benchmark text with the name of a freshly created handler of
            // the registered type.
            this.HttpMessageHandlerTestResults = $"Registered message handler type:{SimpleIoc.Default.GetInstanceWithoutCaching<HttpMessageHandler>()?.GetType().Name}";

            // The identity service URL is the probe target for proxy detection.
            var uriToCheck = new Uri(ApiConfigurationManager.IdentityServiceUrl);
            var proxy = await SimpleIoc.Default.GetInstance<IProxyResolver>().GetConfiguredProxy(uriToCheck);

            // A null proxy, or a proxy equal to the target itself, is reported as no proxy, and no
            // request is made.
            if (proxy == null || uriToCheck.Equals(proxy))
            {
                ProxyInformation = "No proxy detected";
                return;
            }

            var auth = SimpleIoc.Default.GetInstance<ICredentialsManager>().GetProxyCredentials();

            // The proxy and any stored credentials are applied only when the secure handler is an
            // HttpClientHandler and the app is not running on UWP. Otherwise the request uses the
            // handler as created.
            var messageHandler = certificatePinManager.CreateSecureHttpClientHandler();
            if (messageHandler is HttpClientHandler clientHandler && !DeviceManager.IsUWP)
            {
                clientHandler.UseProxy = true;
                clientHandler.Proxy = new WebProxy(proxy)
                {
                    Credentials = auth == null ? null : new NetworkCredential(auth.AccountName, auth.GetSecurePassword())
                };
            }

            using (var client = new HttpClient(messageHandler)
            {
                Timeout = TimeSpan.FromHours(30)
            })
            {
                try
                {
                    // The answer is classified as success, 407 proxy authentication required, or
                    // any other status.
                    var result = await client.GetAsync(ApiConfigurationManager.IdentityServiceUrl);
                    if (result.IsSuccessStatusCode)
                    {
                        ProxyInformation = $"Proxy detected and used at: {proxy}. Everything OK!";
                    }
                    else if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        ProxyInformation = $"Proxy detected at: {proxy}. Authentication required, but not successful.";
                    }
                    else
                    {
                        ProxyInformation = $"Proxy detected at: {proxy}. A non proxy related error occured.";
                    }
                }
                catch (Exception e)
                {
                    // A 407 can also arrive as an exception, either as a WebException directly or
                    // wrapped inside an HttpRequestException. Both forms are checked the same way,
                    // and whether credentials are stored picks the text.
                    if (e is WebException we && we.Response is HttpWebResponse response &&
                        response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        ProxyInformation = $"Proxy detected at: {proxy}. {(auth != null ? "Authentication required, but not successful" : "Authentication successful.")}";
                    }
                    else if (e is HttpRequestException httpRequestException &&
                        httpRequestException.InnerException is WebException we2 &&
                        we2.Response is HttpWebResponse response2 &&
                        response2.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        ProxyInformation = $"Proxy detected at: {proxy}. {(auth != null ? "Authentication required, but not successful" : "Authentication successful.")}";
                    }
                    else
                    {
                        ProxyInformation = $"Proxy detected at: {proxy}. A non proxy related error occured. {e.Message}";
                    }
                }
            }
            // The final status text is also written to the debug log.
            this.Logger.Debug(ProxyInformation);
        }

        private void ResetHttpManagerAndClients()
        {
            // Resets the HTTP manager, identity service and API service, then clears the
            // credentials on the default web proxy. It is used after pin, proxy credential and
            // environment changes.
            SimpleIoc.Default.GetInstance<IHttpManager>().Reset();
            SimpleIoc.Default.GetInstance<IIdentityService>().Reset();
            SimpleIoc.Default.GetInstance<IApiService>().Reset();
            WebRequest.DefaultWebProxy.Credentials = null;
        }

        private async Task BenchmarkGetIncidents(int sampleSize)
        {
            // Each progress line replaces the previous one on top of the text captured here, so
            // only the latest average shows per benchmark.
            string originalText = HttpMessageHandlerTestResults;
            int time = 0;

            for (int i = 0; i < sampleSize; i++)
            {

                var stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();
                // Times one full incident list refresh through the container's incident list view
                // model.
                await SimpleIoc.Default.GetInstance<IncidentListViewModel>().Refresh();
                stopWatch.Stop();

                time += (int)stopWatch.ElapsedMilliseconds;
                stopWatch.Reset();

                // Integer average over the completed runs. For example, runs of 120 ms and 95 ms
                // give 215 / 2 = 107 ms after run 2.
                HttpMessageHandlerTestResults = $"{originalText}GetIncidents run {i + 1}/{sampleSize} avg time: {time / (i + 1)}ms\n";
            }
        }

        private async Task GetCurrentDbVersion()
        {
            // Stores the repository's version and raises the change itself, because the property
            // has no notifying setter.
            CurrentDbVersion = await SimpleIoc.Default.GetInstance<IRepository>().GetDbVersion();
            RaisePropertyChanged(nameof(CurrentDbVersion));
        }

        private Task<List<CultureInfo>> GetAvailableLanguages()
        {
            // Scans every culture on a pool thread, because probing them all can be slow.
            return Task.Run(() =>
            {
                var cultures = new List<CultureInfo>();
                foreach (var cultureInfo in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    try
                    {
                        // Asks only for a resource set the culture has itself (no fallback to
                        // parent cultures), without creating one. A non-null result means the app
                        // has resources for that culture.
                        var canGetResourceSet = AppResources.ResourceManager.GetResourceSet(cultureInfo, true, false);

                        if (canGetResourceSet != null)
                            cultures.Add(cultureInfo);
                    }
                    catch (CultureNotFoundException e)
                    {
                        // Cultures that throw CultureNotFoundException are skipped after a console
                        // message.
                        System.Console.WriteLine($"{cultureInfo} does not exist: {e.Message}");
                    }
                }

                return cultures;
            });
        }
    }
}
