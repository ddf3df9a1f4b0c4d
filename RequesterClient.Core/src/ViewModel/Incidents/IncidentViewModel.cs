/*
 * Drives the chat page for one incident. It selects the incident through IIncidentManager, loads
 * messages page by page from the local cache and then from the server through IMessageManager, and
 * turns each MessageModel into a view model for display. Sending text and files, picking or
 * capturing media, starting phone or paired-device video calls and opening the submenu all run
 * through SafeCommandAsync commands. Their can-execute checks depend on IsReadOnly, connectivity
 * and call state. Initialize, Resume, text sends, incident-change reloads and the local part of
 * file sends go through one shared TaskQueue, and Reset undoes the event and messenger
 * registrations that Initialize makes.
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Plugin.Connectivity.Abstractions;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.Exception;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.Enums;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Helper;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.FileViewer;
using Refit;
using Remote.Sdk.Models;
using SQLite;
using TeleService.Shared.ApiModel.Call;
using core = SelmeVex.TeleService.RequesterClient.Core;
using IncidentModel = SelmeVex.TeleService.RequesterClient.Core.Model.Incident.Incident;
using IncidentStatus = SelmeVex.TeleService.RequesterClient.Core.Model.Incident.IncidentStatus;
using Notification = SelmeVex.TeleService.RequesterClient.Core.Notifications.Notification;
using Exception = System.Exception;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    /// <summary>
    /// The read-only banner is shown and hidden with ShowViewNotification and
    /// DismissViewNotification, which this class inherits from BaseNotificationViewModel.
    /// </summary>
    public class IncidentViewModel : BaseNotificationViewModel
    {
        private const string MailRegEx = @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z";
        /// <summary>
        /// Upper bound for the value returned by fileAccess.GetFileSize in SendNewFileMessage. A
        /// larger file shows the ErrorFileSizeLimit dialog and is returned before anything is
        /// queued, saved or uploaded.
        /// </summary>
        private const long MaxFileSize = 262144000;

        private readonly IRepository repository;
        private readonly IAccountManager accountManager;
        private readonly IMessageManager messageManager;
        private readonly IFileManager fileManager;
        private readonly IFileAccess fileAccess;
        private readonly IDeviceManager deviceManager;
        private readonly IMedia mediaPicker;
        private readonly IPermissions permissions;
        private readonly IGroupCallManager callManager;
        private readonly IFeatureConfigService featureConfigService;
        /// <summary>
        /// One banner instance is reused for every read-only state. It is built in the constructor
        /// with ChangeIncidentStatus as its callback, and ChangeReadOnlyMessageText rewrites its
        /// Message before each show.
        /// </summary>
        private readonly Notification readOnlyNotification;
        /// <summary>
        /// Shared by Initialize, Resume, SendNewTextMessage, page loads, OnIncidentChanged and the
        /// save-and-display part of SendNewFileMessage. Most callers pass a 30000 timeout.
        /// </summary>
        private readonly TaskQueue taskQueue;
        private readonly IPairedDeviceCallManager pairedDeviceCallManager;
        private readonly IPairingManager pairingManager;
        private readonly IApiService apiService;
        private readonly ISignalling signalManager;
        private readonly IFilePicker filePicker;

        /// <summary>
        /// Stays Guid.Empty until Initialize or Resume reads it from accountManager. While it is
        /// empty, IsReadOnly reports true.
        /// </summary>
        private Guid userId;
        /// <summary>
        /// When null, VideoCallCommand is disabled. It is also handed to
        /// ChangeIncidentStateToUserSelectedState. It is loaded in Initialize and replaced by
        /// UpdateAccountModel whenever AccountModelUpdated fires.
        /// </summary>
        private AccountModel accountModel;
        /// <summary>
        /// Shared by LoadNewMessages and LoadNextMessagesPage. Only the first load failure across
        /// both goes to HandleApiException; after that, failures are only logged, so repeated loads
        /// do not stack error dialogs.
        /// </summary>
        private bool isErrorMessageShown;
        /// <summary>
        /// Copied from the page parameter in Initialize. It lets the back button show even when the
        /// base class would hide it.
        /// </summary>
        private bool forceShowBackButton;
        private string currentMessage;
        /// <summary>
        /// Holds the picker choice so that a MediaPreviewDismissedMessage can reopen the same
        /// picker. It is cleared when nothing is picked, when picking or previewing fails, and when
        /// a file send starts, so a later dismissal does not reopen the picker.
        /// </summary>
        private MediaOptions? lastMediaOption;
        /// <summary>
        /// The text-not-empty half of IsSendMessageEnabled. The connectivity half is read live in
        /// the getter.
        /// </summary>
        private bool isSendMessageEnabled;
        /// <summary>
        /// Profiles keyed by user id. It is seeded from IncidentParticipants right after an
        /// incident is selected, grows through GetAndCacheProfiles, and is cleared in Reset.
        /// </summary>
        private Dictionary<Guid, ProfileModel> profileCache = new Dictionary<Guid, ProfileModel>();

        public bool CanLoadMore => messageManager.CanLoadMore;

        /// <summary>
        /// Backed by EventManager rather than a delegate field. It is raised once after Initialize
        /// finishes its first load and whenever DisplayMessages adds a batch flagged as new.
        /// </summary>
        public event EventHandler NewMessagesReceived
        {
            add => EventManager.AddEventHandler(value);
            remove => EventManager.RemoveEventHandler(value);
        }

        /// <summary>
        /// Raised by LoadNextMessagesPage only after a non-empty page, from cache or server, has
        /// been displayed.
        /// </summary>
        public event EventHandler NewPageLoaded
        {
            add => EventManager.AddEventHandler(value);
            remove => EventManager.RemoveEventHandler(value);
        }

        public SafeCommandAsync LoadNextMessagesPageCommand { get; }

        public SafeCommandAsync SendFileCommand { get; }

        public IIncidentManager IncidentManager { get; }

        public ICommand SubmenuCommand { get; }

        public SafeCommandAsync ShowParticipantsCommand { get; }

        public SafeCommandAsync ShowIncidentDetailsCommand { get; }

        public SafeCommandAsync VideoCallCommand { get; }

        public SafeCommandAsync SendMessageCommand { get; }

        /// <summary>
        /// Set returns false for an unchanged value, so the command refresh and the enabled flag
        /// change only on real edits. Setting it to empty, as SendNewTextMessage and Reset do,
        /// disables sending.
        /// </summary>
        public string CurrentMessage
        {
            get => currentMessage;
            set
            {
                if (!Set(ref currentMessage, value))
                {
                    return;
                }

                SendMessageCommand.RaiseCanExecuteChanged();
                IsSendMessageEnabled = !string.IsNullOrEmpty(currentMessage);
            }
        }

        public IMessageManager MessageManager => messageManager;

        /// <summary>
        /// Combines the draft flag with Connectivity.IsConnected on every read.
        /// OnConnectivityChanged raises PropertyChanged for this property because the connectivity
        /// part has no backing field to trigger Set.
        /// </summary>
        public bool IsSendMessageEnabled
        {
            get => isSendMessageEnabled && Connectivity.IsConnected;
            private set => Set(ref isSendMessageEnabled, value);
        }

        /// <summary>
        /// Either the page parameter's flag or the base rule can make the button visible.
        /// </summary>
        public override bool IsBackButtonVisible => forceShowBackButton || base.IsBackButtonVisible;

        /// <summary>
        /// True when the user id is not known yet, no incident is selected, the user is not in
        /// ParticipantIds, or the incident is Closed. For example, a participant viewing an Open
        /// incident gets false, while a non-participant gets true whatever the status.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                if (userId == Guid.Empty
                    || IncidentManager.SelectedIncident == null
                    || IncidentManager.SelectedIncident.ParticipantIds.Contains(userId) == false)
                {
                    return true;
                }



                return IncidentManager.SelectedIncident.Status == IncidentStatus.Closed;
            }
        }

        protected override NavigationTarget NavigationTarget => NavigationTarget.IncidentPage;

        /// <summary>
        /// Stores the services, builds the commands and subscribes to account, call-state and
        /// connectivity events. Messenger registrations and the SelectedIncidentChanged handler
        /// wait until Initialize has an incident.
        /// </summary>
        public IncidentViewModel(IDataManager manager, IAccountManager accountManager, INavigationServiceAsync navigationService,
            IRepository repository, ILogger logger, IDialogService dialogService, IFileManager fileManager, IMessageManager messageManager,
            IFileAccess fileAccess, INotificationManager notificationManager, IConnectivity connectivity, IDeviceManager deviceManager, IMedia mediaPicker, IPermissions permissions,
            IGroupCallManager callManager, IIncidentManager incidentManager, IFeatureConfigService featureConfigService, IPairedDeviceCallManager pairedDeviceCallManager,
            IPairingManager pairingManager, IApiService apiService, ISignalling signalManager, IMessenger messenger, IFilePicker filePicker) : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.apiService = apiService;
            this.signalManager = signalManager;
            this.pairingManager = pairingManager;
            this.repository = repository;
            this.messageManager = messageManager;
            this.fileManager = fileManager;
            this.accountManager = accountManager;
            this.fileAccess = fileAccess;
            this.deviceManager = deviceManager;
            this.mediaPicker = mediaPicker;
            this.permissions = permissions;
            this.callManager = callManager;
            this.featureConfigService = featureConfigService;
            this.filePicker = filePicker;
            IncidentManager = incidentManager;
            taskQueue = new TaskQueue(Logger);
            // The banner starts with empty text. ChangeReadOnlyMessageText fills in its Message
            // from the incident status before it is first shown.
            readOnlyNotification = new
                LocalAppNotification(LocalAppNotificationType.ReadOnlyIncident, "", "", ChangeIncidentStatus);
            this.pairedDeviceCallManager = pairedDeviceCallManager;

            // Queued with CancellationToken.None; back-navigation cancellation is applied inside
            // LoadNextMessagesPage instead. The guard disables the command while IsLoading is
            // true, and LoadNextMessagesPage raises CanExecuteChanged at its start and in its
            // finally block.
            LoadNextMessagesPageCommand = new SafeCommandAsync(() => taskQueue.Enqueue(ct => LoadNextMessagesPage(), 30000, CancellationToken.None, nameof(LoadNextMessagesPageCommand)),
                () => !IsLoading);

            // Refreshed by ReadOnlyChanged and OnConnectivityChanged, since both of its inputs
            // change outside this command.
            SendFileCommand = new SafeCommandAsync(ShowFilePickerAsync, () => !IsReadOnly && Connectivity.IsConnected);

            SubmenuCommand = new SafeCommandAsync(OpenSubmenu);
            // Enabled only when online, the account is loaded and not in a call, no group call is
            // pending or active, the incident is writable and it has more than one participant.
            // IsReadOnly is checked before SelectedIncident is dereferenced, so a missing incident
            // makes the guard false instead of throwing.
            VideoCallCommand = new SafeCommandAsync(StartVideoCall, () => Connectivity.IsConnected && accountModel != null &&
                                                                          !accountModel.IsInCall && !callManager.IsCallPendingOrActive && !IsReadOnly && IncidentManager.SelectedIncident.ParticipantIds.Count > 1);

            // Sends whatever text is bound to the input. SendNewTextMessage clears CurrentMessage
            // before the server call, which also disables this command.
            SendMessageCommand = new SafeCommandAsync(async () =>
            {
                await SendNewTextMessage(CurrentMessage, IncidentManager.SelectedIncident.Id);
            }, () => IsSendMessageEnabled);

            ShowParticipantsCommand = new SafeCommandAsync(
                () => NavigationService.NavigateTo(NavigationTarget.IncidentParticipantsPage, IncidentManager.SelectedIncident));

            ShowIncidentDetailsCommand = new SafeCommandAsync(
                () => NavigationService.NavigateTo(NavigationTarget.IncidentDetailPage, new IncidentDetailParameter(IncidentManager.SelectedIncident)));

            // The account event is looked up by name on accountManager, and each update goes to
            // UpdateAccountModel to refresh the call guard.
            RegisterEvent<AccountModel>(nameof(AccountManager.AccountModelUpdated), accountManager, UpdateAccountModel);

            // Call state changes only affect VideoCallCommand, through OnCallStateChanged.
            RegisterEvent<CallState>("CallStateChanged", callManager, OnCallStateChanged);
            RegisterConnectivityEvent(OnConnectivityChanged);
        }

        /// <summary>
        /// Runs inside the task queue with a 30000 timeout. It returns early when the parameter is
        /// not an IncidentPageParameter or holds the very object already selected, compared with
        /// ReferenceEquals, so navigating again with the same instance skips re-initialization. If
        /// selecting the incident fails, the user is sent back to the main page. If loading
        /// messages fails, the error is reported but the page stays open.
        /// </summary>
        public override Task Initialize(object parameter = null)
        {
            return taskQueue.Enqueue(async ct =>
            {
                try
                {
                    IncidentModel incident;

                    var incidentPageParameter = parameter as IncidentPageParameter;

                    if (incidentPageParameter == null || ReferenceEquals(IncidentManager.SelectedIncident, incidentPageParameter.Incident))
                    {
                        return;
                    }

                    await base.Initialize(parameter);

                    incident = incidentPageParameter.Incident;

                    // Only incidents with a positive id are re-read from the cache. The cached
                    // copy replaces the one passed in before it is selected.
                    if (incidentPageParameter.NeedsFetchFromCache && incident.Id > 0)
                    {
                        incident = await Manager.GetCachedIncident(incident.Id, BackNavigationCancellationToken);
                    }

                    try
                    {
                        accountModel = await accountManager.GetCachedAccountModel();
                        // These registrations are removed again by UnregisterViewEventHandlers
                        // during Reset.
                        MessengerInstance.Register<SendFileMessage>(this, SendFileMessageHandler);
                        MessengerInstance.Register<SendTextMessage>(this, SendTextMessageHandler);

                        // Reopens the picker the user last used when a preview is dismissed. When
                        // lastMediaOption is null, nothing is pending and the handler does
                        // nothing.
                        MessengerInstance.Register<MediaPreviewDismissedMessage>(this, async message =>
                        {
                            try
                            {
                                if (lastMediaOption != null)
                                {
                                    await ShowMediaPicker(lastMediaOption.Value);
                                }
                            }
                            catch (TaskCanceledException e)
                            {
                                Logger.Error("Failed to display media picker", e);
                            }
                        });

                        // The incident is selected before the change handler is attached and
                        // before profileCache is seeded, so the cache starts from this incident's
                        // participants.
                        await IncidentManager.SelectIncident(incident);

                        IncidentManager.SelectedIncidentChanged += OnIncidentChanged;
                        // ToDictionary throws on a duplicate participant id. That exception lands
                        // in the catch below, which navigates back to the main page.
                        profileCache = IncidentManager.IncidentParticipants.ToDictionary(p => p.Id, p => p);
                    }
                     catch (Exception e)
                    {
                        Logger.Error("Failed to select incident", e);
                        // Navigation back to the main page happens before the error is reported,
                        // so the user does not stay on a page that has no incident.
                        await NavigationService.GoBackUntil(NavigationTarget.MainPage);
                        HandleApiException(e, nameof(Initialize));
                        return;
                    }

                    forceShowBackButton = incidentPageParameter.ForceShowbackButton;
                    RaisePropertyChanged(nameof(IsBackButtonVisible));
                    // Refreshes VideoCallCommand, whose guard depends on the account model just
                    // loaded.
                    RaiseCallPropertyChanged();

                    try
                    {
                        // The user id is fetched before ReadOnlyChanged, so IsReadOnly and the
                        // banner are evaluated with the real id instead of Guid.Empty.
                        userId = await accountManager.GetUserId();
                        ReadOnlyChanged();
                        IsLoading = true;

                        await messageManager.Initialize(userId);

                        // Whether a cache exists is read before the first page load, because that
                        // load may fill the cache from the server.
                        var hasCachedMessages = messageManager.CachedMessages.Any();

                        await LoadNextMessagesPage();

                        // With a cache, the first page came from local storage, so LoadNewMessages
                        // fetches anything newer from the server and updates the last-read marker
                        // itself. Without a cache, the page came from the server and only the
                        // marker still needs updating.
                        if (hasCachedMessages)
                        {
                            await LoadNewMessages();
                        }
                        else
                        {
                            await UpdateIncidentLastReadMessage();
                        }

                        // Raised even when nothing new arrived, so listeners always get one signal
                        // after the initial load.
                        EventManager.RaiseEvent(this, EventArgs.Empty, nameof(NewMessagesReceived), true);
                    }
                    catch (TaskCanceledException e)
                    {
                        Logger.Error(string.Empty, e);
                    }
                    catch (Exception e)
                    {
                        HandleApiException(e, nameof(Initialize));
                    }
                    finally
                    {
                        IsLoading = false;
                    }
                }
                catch (Exception e)
                {
                    // Catches anything the inner handlers let through, so a failing initialization
                    // is logged instead of faulting the queued task.
                    Logger.Error("Failed to initialize", e);
                }
            }, 30000);
        }

        public override void Cleanup()
        {
            // Reset runs before base.Cleanup, so the incident handler and messenger registrations
            // are detached while the services are still in place.
            Reset();
            base.Cleanup();
        }

        /// <summary>
        /// If the page resumes with a different incident object, it is fully re-initialized
        /// instead. Otherwise, the queued refresh reloads the user id and read-only state,
        /// refreshes the message manager, fetches newer messages only when a cache exists, and
        /// refreshes participants. It checks for cancellation between steps and is bound to
        /// BackNavigationCancellationToken. Cancellation is only logged, and other errors go
        /// through HandleApiException.
        /// </summary>
        public override async Task Resume(object parameter = null)
        {
            await base.Resume(parameter);

            if (parameter is IncidentPageParameter p && !ReferenceEquals(IncidentManager.SelectedIncident, p.Incident))
            {
                await Initialize(parameter);
                return;
            }

            try
            {
                await taskQueue.Enqueue(async ct =>
                {
                    userId = await accountManager.GetUserId();
                    ReadOnlyChanged();

                    await messageManager.Refresh();
                    ct.ThrowIfCancellationRequested();

                    if (messageManager.CachedMessages.Any())
                    {
                        IsLoading = true;
                        await LoadNewMessages();
                    }

                    ct.ThrowIfCancellationRequested();
                    await IncidentManager.UpdateParticipants();
                }, 30000, BackNavigationCancellationToken);
            }
            catch (TaskCanceledException e)
            {
                Logger.Error(string.Empty, e);
            }
            catch (Exception e)
            {
                HandleApiException(e, nameof(Resume));
            }
            finally
            {
                // Resets the loading flag that was set inside the queued work, whatever path the
                // refresh took.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Detaches the incident-change handler before resetting IncidentManager, so the reset does
        /// not reach OnIncidentChanged. It then clears the draft (which also disables sending), the
        /// message state and the profile cache, and drops the messenger registrations.
        /// </summary>
        internal override void Reset()
        {
            base.Reset();
            IncidentManager.SelectedIncidentChanged -= OnIncidentChanged;
            IncidentManager.Reset();
            CurrentMessage = string.Empty;
            messageManager?.Clean();
            profileCache?.Clear();
            UnregisterViewEventHandlers();
        }

        /// <summary>
        /// Adds no handling of its own. Notifications are processed only by the base
        /// implementation.
        /// </summary>
        internal override async Task OnNotificationReceived(Notification notification)
        {
            await base.OnNotificationReceived(notification);
        }

        /// <summary>
        /// Callback of the read-only banner. It hands the change to the incident's
        /// ChangeIncidentStateToUserSelectedState along with the account, dialog, API and data
        /// services. If the API rejects it, the incident is reloaded from the backend so the local
        /// copy matches the server, and a failure of that reload is only logged. Any other error
        /// goes through HandleApiException.
        /// </summary>
        private async Task ChangeIncidentStatus()
        {
            var incident = IncidentManager.SelectedIncident;

            if (incident == null)
            {
                return;
            }

            try
            {
                await IncidentManager.SelectedIncident.ChangeIncidentStateToUserSelectedState(accountModel, DialogService, apiService, Manager);
            }
            catch (ApiException)
            {
                Logger.Verbose($"Unable to update status of incident with id {incident.Id}. Refreshing from backend");
                try
                {
                    await Manager.UpdateIncident(incident.Id);
                }
                catch (ApiException e)
                {
                    Logger.Error("UpdateIncidentStatus", e);
                }
            }
            catch (Exception e)
            {
                HandleApiException(e, nameof(ChangeIncidentStatus));
            }
        }

        /// <summary>
        /// Reports the last displayed message as read. It skips when offline, in the background,
        /// with no incident, when the last recorded action is already ReadMessage, or when the user
        /// is not a participant. Otherwise, it stores the marker on the server, updates and
        /// persists the local incident, and, if signalling is connected, publishes a read
        /// notification addressed to the same userId.
        /// </summary>
        private async Task UpdateIncidentLastReadMessage()
        {
            IncidentModel selectedIncident = IncidentManager.SelectedIncident;

            if (Connectivity.IsConnected == false
                || deviceManager.IsInForeground == false
                || selectedIncident == null
                || selectedIncident.LastAction == IncidentAction.ReadMessage
                || selectedIncident.ParticipantIds.Contains(userId) == false)
            {
                return;
            }

            // The last entry of the displayed list is the marker. An empty list leaves the server
            // marker untouched.
            MessageViewModel lastMessage = messageManager.Messages.LastOrDefault();

            if (lastMessage == null)
            {
                return;
            }

            long lastMessageId = lastMessage.Model.Id;

            await apiService.SetLastReadMessage(selectedIncident.Id, lastMessageId);

            selectedIncident.LastMessage = lastMessage.Model;

            selectedIncident.UpdateLastAction(lastMessageId);
            // The change handler is detached around this save so persisting the incident does not
            // trigger OnIncidentChanged and its queued message reload.
            IncidentManager.SelectedIncidentChanged -= OnIncidentChanged;

            await Manager.UpdateIncident(selectedIncident, true, false);
            IncidentManager.SelectedIncidentChanged += OnIncidentChanged;

            if (signalManager.IsConnected)
            {
                var remoteNotification = RemoteNotification.Factory.GetIncidentMessageReadNotification(selectedIncident.Id, lastMessageId, userId);

                await signalManager.PublishToUser(userId, remoteNotification);
            }

            Logger.Verbose($"Set last read message for #{selectedIncident.Id} to '{lastMessage.Content}'");
        }

        /// <summary>
        /// Messenger handler for SendFileMessage. Because it is async void, it catches cancellation
        /// itself. A message with an empty path or a non-positive incident id is dropped. After a
        /// cancelled send, choosing Retry in the dialog re-enters this handler with the same
        /// message. Other failures are already handled inside SendNewFileMessage.
        /// </summary>
        private async void SendFileMessageHandler(SendFileMessage message)
        {
            try
            {
                if (message != null)
                {
                    if (string.IsNullOrEmpty(message.AbsoluteFilePath) || message.IncidentId <= 0)
                    {
                        return;
                    }
                }

                await SendNewFileMessage(message.AbsoluteFilePath, message.IncidentId);
            }
            catch (TaskCanceledException e)
            {
                Logger.Error("Failed to send file message.", e);
                if (await DialogService.ShowTwoButtonDialog(AppResources.MessageSendError, AppResources.ErrorPopupTitle,
                    AppResources.Retry, AppResources.PopupCloseButtonTitle))
                {
                    SendFileMessageHandler(message);
                }
            }
        }

        /// <summary>
        /// A non-positive IncidentId falls back to the selected incident. For example, IncidentId 0
        /// with incident 42 selected sends to 42, while IncidentId 7 sends to 7 regardless of the
        /// selection. A cancelled send offers Retry, which re-enters this handler with the same
        /// message.
        /// </summary>
        private async void SendTextMessageHandler(SendTextMessage message)
        {
            try
            {
                if (message == null)
                {
                    return;
                }

                long incidentId;
                if (message.IncidentId <= 0)
                {
                    var incidentModel = IncidentManager.SelectedIncident;

                    if (incidentModel == null)
                    {
                        return;
                    }

                    incidentId = incidentModel.Id;
                }
                else
                {
                    incidentId = message.IncidentId;
                }

                // Also catches a selected incident whose own Id is not positive, so nothing is
                // sent for it.
                if (incidentId <= 0)
                {
                    return;
                }

                await SendNewTextMessage(message.Message, incidentId);
            }
            catch (TaskCanceledException e)
            {
                Logger.Error("Failed to send file message.", e);
                if (await DialogService.ShowTwoButtonDialog(AppResources.MessageSendError, AppResources.ErrorPopupTitle,
                    AppResources.Retry, AppResources.PopupCloseButtonTitle))
                {
                    SendTextMessageHandler(message);
                }
            }
        }

        private void UpdateAccountModel(object sender, AccountModel newAccountModel)
        {
            // Replacing the model changes the IsInCall part of the video call guard, so the
            // command is refreshed right after.
            accountModel = newAccountModel;
            RaiseCallPropertyChanged();
        }

        /// <summary>
        /// Only VideoCallCommand depends on call or account state, so it is the only command
        /// refreshed here.
        /// </summary>
        private void RaiseCallPropertyChanged()
        {
            VideoCallCommand.RaiseCanExecuteChanged();
        }

        private void UnregisterViewEventHandlers()
        {
            MessengerInstance.Unregister<SendFileMessage>(this);
            MessengerInstance.Unregister<SendTextMessage>(this);
            // Drops any AccountModel registration for this instance. Account updates still reach
            // UpdateAccountModel through the event registered in the constructor.
            MessengerInstance.Unregister<AccountModel>(this);
            MessengerInstance.Unregister<MediaPreviewDismissedMessage>(this);
        }

        /// <summary>
        /// Refreshes bindings and commands that depend on IsReadOnly, then shows or hides the
        /// banner. With forceMessageRefresh, used by OnIncidentChanged, a banner that is already
        /// visible is dismissed and shown again after its text is rewritten, because the status
        /// behind the text may have changed.
        /// </summary>
        private void ReadOnlyChanged(bool forceMessageRefresh = false)
        {
            RaisePropertyChanged(nameof(IsReadOnly));
            SendFileCommand.RaiseCanExecuteChanged();
            RaiseCallPropertyChanged();

            // The commands are refreshed even without an incident. The banner logic stops here
            // because ChangeReadOnlyMessageText reads the incident's Status.
            if(IncidentManager.SelectedIncident == null)
            {
                return;
            }

            if (IsReadOnly)
            {
                if (forceMessageRefresh)
                {
                    DismissViewNotification(readOnlyNotification);
                }
                ChangeReadOnlyMessageText();
                ShowViewNotification(readOnlyNotification);
            }
            else
            {
                DismissViewNotification(readOnlyNotification);
            }
        }

        /// <summary>
        /// Open gets the pending-incident text and Closed gets the closed-incident text. Any other
        /// status keeps the banner's previous message, which is empty before the first assignment.
        /// </summary>
        private void ChangeReadOnlyMessageText()
        {
            switch (IncidentManager.SelectedIncident.Status)
            {
                case IncidentStatus.Open:
                    readOnlyNotification.Message = AppResources.ReadOnlyNotificationPendingIncident;
                    break;
                case IncidentStatus.Closed:
                    readOnlyNotification.Message = AppResources.ReadOnlyNotifciationClosedIncident;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on SelectedIncidentChanged once Initialize has attached it. It re-evaluates
        /// read-only state with a forced banner refresh, then queues a reload of newer messages on
        /// the main thread. The queued task is not awaited, so the handler returns at once.
        /// </summary>
        private void OnIncidentChanged(object sender, EventArgs args)
        {
            ReadOnlyChanged(true);
            VideoCallCommand.RaiseCanExecuteChanged();

            taskQueue.Enqueue(ct => DeviceManager.InvokeOnMainThreadAsync(LoadNewMessages));
        }

        private void OnCallStateChanged(object sender, CallState state)
        {
            RaiseCallPropertyChanged();
        }

        /// <summary>
        /// Refuses when no incident or no loaded participants exist, and when ParticipantIds
        /// exceeds MaximumCallParticipants. For example, with a limit of 4, a five-person incident
        /// gets the unsupported dialog. With a paired device, the user picks phone or paired
        /// device. Every path that is not a paired-device call places a normal group call through
        /// callManager. Any failure cancels outgoing invites and shows a conference error.
        /// </summary>
        private async Task StartVideoCall()
        {
            if (IncidentManager.SelectedIncident == null || IncidentManager.IncidentParticipants.Count == 0)
            {
                await DialogService.ShowError(AppResources.ErrorPopupTitle);
                return;
            }

            var featureConfig = featureConfigService.FeatureConfig;

            if (IncidentManager.SelectedIncident.ParticipantIds.Count > featureConfig.MaximumCallParticipants)
            {
                await DialogService.ShowSingleButtonDialog(AppResources.GroupCallUnsupportedMessage,
                    AppResources.NotSupportedTitle);
                return;
            }

            try
            {
                if (pairingManager.State == DevicePairingState.Paired)
                {
                    // Each label maps to the index that ShowActionSheet returns. The -1 passed as
                    // the default is what a dismissed sheet yields, and it is treated as cancel.
                    var options = new Dictionary<string, int>
                    {
                        {AppResources.CallWithPhone, 0},
                        {AppResources.CallWithVuzix, 1},
                    };

                    var selection = await DialogService.ShowActionSheet(options, -1);

                    if (selection == -1)
                    {
                        return;
                    }

                    // Call with vuzix
                    if (selection == 1)
                    {
                        var result = true;
                        // More than two participants means a group call, which needs the user to
                        // confirm a warning before the paired device dials. A one-to-one call goes
                        // straight through.
                        if (IncidentManager.SelectedIncident.ParticipantIds.Count > 2)
                        {
                            result = await DialogService.ShowTwoButtonDialog(AppResources.SmartGlassesGroupCallStartWarningMessage, 
                                AppResources.WarningLabel, 
                                AppResources.LabelOk, 
                                AppResources.GeneralCancel);
                        }
                        if (result)
                        {
                            await pairedDeviceCallManager.Call(IncidentManager.SelectedIncident.Id);
                        }

                        return;
                    }

                }

                await callManager.CallAsync(IncidentManager.SelectedIncident);
            }
            catch (Exception e)
            {
                // Cancels any invites already sent, so a failed start does not leave other
                // participants ringing.
                Logger.Error($"Exception while trying to call incident {IncidentManager.SelectedIncident.Id}. Canceling potential outgoing invites", e);
                await callManager.CancelOutgoingCallAsync();
                DialogService.ShowError(e.GetConferenceErrorString());
            }
        }

        /// <summary>
        /// Builds the attachment menu. The generic file option is added only on desktop, and local
        /// storage is always added last. Local storage opens the incident's file viewer in
        /// edit-preview mode, every other choice goes to ShowMediaPicker, and a null result means
        /// the sheet was dismissed.
        /// </summary>
        private async Task ShowFilePickerAsync()
        {
            var options = new Dictionary<string, AutomationIdContainer<MediaOptions>>
            {
                [AppResources.MediaTypePhoto] = AutomationIdContainer<MediaOptions>.Create(MediaOptions.Photo, "chatScreen_optionsPhoto_button"),
                [AppResources.MediaTypeVideo] = AutomationIdContainer<MediaOptions>.Create(MediaOptions.Video, "chatScreen_optionsVideo_button"),
                [AppResources.MediaTypePhotoCamera] = AutomationIdContainer<MediaOptions>.Create(MediaOptions.PhotoCamera, "chatScreen_optionsPhotoCamera_button"),
                [AppResources.MediaTypeVideoCamera] = AutomationIdContainer<MediaOptions>.Create(MediaOptions.VideoCamera, "chatScreen_optionsVideoCamera_button"),
            };

            if (DeviceManager.IsDesktop)
            {
                options.Add(AppResources.MediaTypeFile, AutomationIdContainer<MediaOptions>.Create(MediaOptions.Files, "chatScreen_optionsFiles_button"));
            }

            options.Add(AppResources.MediaTypeLocalStorage, AutomationIdContainer<MediaOptions>.Create(MediaOptions.Local, "chatScreen_optionsLocal_button"));

            var optionType = await DialogService.ShowActionSheet(options);

            if (optionType == null)
            {
                return;
            }

            if (optionType.Element == MediaOptions.Local)
            {
                await NavigationService.NavigateTo(NavigationTarget.FileViewerPage, 
                    new FileListParameter(IncidentManager.SelectedIncident.Id, FileViewerMode.MediaEditPreview));
            }
            else
            {
                await ShowMediaPicker(optionType.Element);
            }
        }

        /// <summary>
        /// Records the option first, so a dismissed preview can reopen the same picker. Library
        /// sources need the Photos permission, the camera needs Camera, video capture also needs
        /// Microphone, and the desktop file picker needs none. When nothing is picked, the option
        /// is cleared. After sending or previewing, the picked file is deleted; OpenFilePreview has
        /// already copied it to the temp folder by then.
        /// </summary>
        private async Task ShowMediaPicker(MediaOptions mediaType)
        {

            try
            {
                lastMediaOption = mediaType;
                MediaFile fileMetaData = null;

                switch (mediaType)
                {
                    case MediaOptions.Video:

                        if (!await CheckMediaLibraryAccessPermissions(Permission.Photos))
                        {
                            return;
                        }

                        fileMetaData = await mediaPicker.PickVideoAsync();
                        break;
                    case MediaOptions.Photo:

                        if (!await CheckMediaLibraryAccessPermissions(Permission.Photos))
                        {
                            return;
                        }

                        fileMetaData = await mediaPicker.PickPhotoAsync();
                        break;
                    case MediaOptions.Files:
                        fileMetaData = await filePicker.PickFileAsync();
                        break;
                    case MediaOptions.PhotoCamera:

                        if (!await CheckMediaLibraryAccessPermissions(Permission.Camera))
                        {
                            return;
                        }

                        fileMetaData = await mediaPicker.TakePhotoAsync(new StoreCameraMediaOptions()
                        {
                            SaveMetaData = true
                        });
                        break;
                    case MediaOptions.VideoCamera:
                        if (!await CheckMediaLibraryAccessPermissions(Permission.Camera, Permission.Microphone))
                        {
                            return;
                        }

                        fileMetaData = await mediaPicker.TakeVideoAsync(new StoreVideoOptions
                        {
                            SaveMetaData = true
                        });
                        break;
                }

                if (fileMetaData == null)
                {
                    lastMediaOption = null;

                    return;
                }


                var mime = MimeTypes.GetMimeType(fileMetaData.Path);

                // Only desktop files that are not image or video by MIME type skip the preview.
                // For example, a PDF picked on desktop is sent directly, while a JPEG or any
                // library or camera result opens the preview.
                if (mediaType == MediaOptions.Files && !mime.Contains("image") && !mime.Contains("video"))
                {
                    await SendNewFileMessage(fileMetaData.Path, IncidentManager.SelectedIncident.Id);
                }
                else
                {
                    await OpenFilePreview(fileMetaData.Path, IncidentManager.SelectedIncident.Id);
                }

                fileAccess.DeleteFile(fileMetaData.Path);
            }
            catch (Exception e)
            {
                lastMediaOption = null;
                HandleApiException(e, nameof(ShowMediaPicker));
            }
        }

        /// <summary>
        /// Copies the source into the temp folder and opens the image or video preview on that
        /// copy. On iOS, videos skip the preview and are sent from the original path. Other media
        /// types do nothing here, and errors are logged and clear lastMediaOption.
        /// </summary>
        private async Task OpenFilePreview(string filePath, long incidentId)
        {
            try
            {
                var fileName = Path.GetFileName(filePath);

                if (lastMediaOption.HasValue && deviceManager.IsUWP && lastMediaOption.Value == MediaOptions.VideoCamera)
                {
                    // On UWP video camera always returns file with the same name (VID_1234.mp4)
                    // We will resolve this by making a new name for the file so that all new captured
                    // videos get saved to destination
                    fileName = $"{Guid.NewGuid():D}.mp4";
                }

                var tempPath = Path.Combine(fileAccess.TempFolder, fileName);

                await fileAccess.CopyFileIfNewer(filePath, tempPath);

                // The file record uses only the name, not the full path. The preview page gets
                // tempPath separately to locate the copy.
                var file = new core.FileAccess.File(fileName, incidentId, DateTime.UtcNow);

                switch (core.FileAccess.File.GetMediaType(file))
                {
                    case MediaType.Image:
                        await NavigationService.NavigateTo(NavigationTarget.ImagePreviewPage,
                            new core.ViewModel.Media.MediaPageParameter(file, incidentId, FileViewerMode.MediaEditPreview, tempPath));
                        return;
                    case MediaType.Video:
                        if (deviceManager.IsIOS)
                        {
                            await SendNewFileMessage(filePath, incidentId);
                            return;
                        }

                        await NavigationService.NavigateTo(NavigationTarget.VideoPreviewPage,
                            new core.ViewModel.Media.MediaPageParameter(file, incidentId, FileViewerMode.MediaEditPreview, tempPath));
                        return;
                }
            }
            
            catch (Exception e)
            {
                lastMediaOption = null;
                Logger.Error("Failed to load file for preview", e);
            }
        }

        /// <summary>
        /// Rejects files over MaxFileSize. Inside the queue, it saves the file locally, creates an
        /// own file message in the Downloading state and displays it right away. The upload runs
        /// after the queued step, outside the queue, and reports progress through the view model. A
        /// failed upload marks the bubble NotDownloaded, rolls it back and rethrows, so the
        /// specific dialogs below can pick the message.
        /// </summary>
        private async Task SendNewFileMessage(string absolutePath, long incidentId)
        {
            try
            {
                lastMediaOption = null;

                var fileSize = fileAccess.GetFileSize(absolutePath);

                if (fileSize > MaxFileSize)
                {
                    await DialogService.ShowError(AppResources.ErrorFileSizeLimit);

                    return;
                }

                MessageFileViewModel model = null;
                core.FileAccess.File file = null;

                await taskQueue.Enqueue(async ct =>
                {
                    file = new core.FileAccess.File(Path.GetFileName(absolutePath), incidentId);

                    await fileManager.SaveFile(file, absolutePath, true);

                    model = new MessageFileViewModel(new MessageModel()
                    {
                        CreateDateTime = DateTime.UtcNow,
                        Type = MessageType.File,
                        IncidentId = incidentId,
                        Author = userId,
                        IsMine = true,
                        FileSize = fileSize,
                        MimeType = file.MimeType,
                        AuthorName = AppResources.ChatOwnMessageAuthorName,
                    }, NavigationService, fileAccess, repository, DialogService, fileManager, messageManager, deviceManager, apiService, accountManager, Logger);

                    await model.Initialize();

                    model.State = MessageFileModelState.Downloading;

                    await DisplayMessages(new[] { model }, true);
                });

                try
                {
                    // model and file are assigned inside the queued lambda, and that step has been
                    // awaited before this point. The File link is set only after a successful
                    // upload.
                    await RegisterTask(messageManager.SendMessage(model.Model, file, model.UpdateTransferProgress, BackNavigationCancellationToken));
                    model.File = file;
                }
                catch
                {
                    model.State = MessageFileModelState.NotDownloaded;
                    await RollbackSentFile(model, file);
                    throw;
                }
            }
            catch (TooManyRequestsException)
            {
                await DialogService.ShowError(AppResources.FileUploadTooManyRequests);
            }
            catch (AccessForbiddenException)
            {
                await DialogService.ShowError(AppResources.FileUploadForbiddenErrorMessage);
            }
            catch (EmptyFileException)
            {
                await DialogService.ShowError(AppResources.EmptyFileUploadErrorMessage);
            }
            catch (Exception e)
            {
                HandleApiException(e, nameof(SendNewFileMessage));
            }
        }

        /// <summary>
        /// Undoes an own file message whose upload failed. It removes the bubble, deletes the
        /// stored message row and removes the local file. Failures here are only logged, so the
        /// original upload exception still reaches the caller.
        /// </summary>
        private async Task RollbackSentFile(MessageViewModel model, core.FileAccess.File file)
        {
            try
            {
                messageManager.Messages.RemoveMessage(model);
                await repository.DeleteAsync(model.Model);
                await fileManager.RemoveFile(file);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to rollback sent file", e);
            }
        }

        /// <summary>
        /// Stops at the first permission that is not granted. For example, VideoCamera checks
        /// Camera and then Microphone, and a denied camera means Microphone is never checked. An
        /// empty list returns true.
        /// </summary>
        private async Task<bool> CheckMediaLibraryAccessPermissions(params Permission[] permissions)
        {
            foreach (var permission in permissions)
            {
                if (!await this.permissions.TryAuthorizeMediaUse(permission, DialogService))
                {
                    return false;
                }
            }

            return true;
        }

        private Task SendNewTextMessage(string message, long incidentId)
        {
            return taskQueue.Enqueue(async ct =>
            {
                try
                {
                    message = message?.Trim();

                    if (string.IsNullOrEmpty(message))
                    {
                        return;
                    }

                    message = message.Replace("\r\n", "\n").Replace("\r", "\n");
                    // "&" must be replaced first. If it came later, the "&" inside "&lt;" and the
                    // other entities would be escaped a second time. For example, "a<b" becomes
                    // "a&lt;b".
                    message = message.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                        .Replace("\"", "&quot;").Replace("'", "&apos;");
                    // Only spaces and newlines separate tokens, so an address followed by a tab or
                    // punctuation is part of a longer token and does not match MailRegEx.
                    var lines = message.Split(new[] { " ", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var line in lines)
                    {
                        if (Regex.IsMatch(line, MailRegEx, RegexOptions.IgnoreCase) && !line.StartsWith("mailto:"))
                        {
                            message = message.Replace(line, "mailto:" + line);
                        }
                    }

                    var model = new MessageModel(userId, incidentId)
                    {
                        Content = message,
                        CreateDateTime = DateTime.UtcNow,
                        Type = MessageType.Text,
                        IncidentId = incidentId,
                        Author = userId,
                        AuthorName = AppResources.ChatOwnMessageAuthorName,
                    };

                    // The draft is cleared before sending. If SendMessage fails, the text is not
                    // put back into the input.
                    CurrentMessage = string.Empty;
                    await RegisterTask(messageManager.SendMessage(model, BackNavigationCancellationToken));
                    await DisplayMessages(new[] { model }, true);
                }
                catch (Exception e)
                {
                    HandleApiException(e, nameof(SendNewTextMessage));
                }
            }, 30000);
        }

        /// <summary>
        /// Files opens the gallery read-only when the incident is read-only, and in edit-preview
        /// mode otherwise. Details and Participants reuse their commands, so navigation stays in
        /// one place. A dismissed sheet returns null and does nothing.
        /// </summary>
        private async Task OpenSubmenu()
        {
            if (IncidentManager.SelectedIncident == null)
            {
                return;
            }

            var options = new Dictionary<string, AutomationIdContainer<IncidentSubMenuSelection>>
            {
                [AppResources.IncidentSubmenuFiles] = AutomationIdContainer<IncidentSubMenuSelection>.Create(IncidentSubMenuSelection.Files, "incidentSubMenu_files_button"),
                [AppResources.IncidentSubmenuDetails] = AutomationIdContainer<IncidentSubMenuSelection>.Create(IncidentSubMenuSelection.Details, "incidentSubMenu_details_button"),
                [AppResources.IncidentSubmenuParticipants] = AutomationIdContainer<IncidentSubMenuSelection>.Create(IncidentSubMenuSelection.Participants, "incidentSubMenu_participants_button")
            };

            var selectionType = await DialogService.ShowActionSheet(options);

            if (selectionType == null)
            {
                return;
            }

            switch (selectionType.Element)
            {
                case IncidentSubMenuSelection.Files:
                    await NavigationService.NavigateTo(NavigationTarget.FileViewerPage,
                        new FileListParameter(IncidentManager.SelectedIncident.Id, IsReadOnly ? FileViewerMode.GalleryReadonlyMode : FileViewerMode.MediaEditPreview));
                    break;
                case IncidentSubMenuSelection.Details:
                    await ShowIncidentDetailsCommand.ExecuteAsync();
                    break;
                case IncidentSubMenuSelection.Participants:
                    await ShowParticipantsCommand.ExecuteAsync();
                    break;
            }
        }

        /// <summary>
        /// Fetches messages newer than the loaded ones, shows them as new, then updates the
        /// last-read marker. Cancellation and forbidden access are swallowed without a dialog.
        /// Other errors go through HandleApiException only if no load error has been shown yet.
        /// </summary>
        private async Task LoadNewMessages()
        {
            try
            {
                IsLoading = true;

                IList<MessageModel> messages = await RegisterTask(messageManager.LoadNewMessages(BackNavigationCancellationToken));

                if (messages != null && messages.Any())
                {
                    await DisplayMessages(messages, true);
                }

                await UpdateIncidentLastReadMessage();
            }
            catch (TaskCanceledException)
            {
            }
            catch (AccessForbiddenException)
            {
            }
            catch (Exception e)
            {
                if (isErrorMessageShown == false)
                {
                    HandleApiException(e, nameof(LoadNewMessages));
                    isErrorMessageShown = true;
                }
                else
                {
                    Logger.Error(string.Empty, e);
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Older messages come from the local cache first. Only when the cache yields nothing does
        /// the method go to the server, and when offline it throws NoInternetException into the
        /// catch below. An empty server page returns before NewPageLoaded is raised, and the
        /// finally block still clears IsLoading and refreshes the command.
        /// </summary>
        private async Task LoadNextMessagesPage()
        {
            try
            {
                IsLoading = true;

                LoadNextMessagesPageCommand.RaiseCanExecuteChanged();
                IList<MessageModel> messages = await messageManager.LoadNextPageFromCache();

                if (messages != null && messages.Any())
                {
                    await DisplayMessages(messages);
                }
                else
                {
                    if(Connectivity.IsConnected == false)
                    {
                        throw new NoInternetException("Can't load new messages");
                    }
                    IList<MessageModel> olderMessages =
                        await RegisterTask(messageManager.LoadNextMessagesPage(BackNavigationCancellationToken));

                    if (olderMessages == null || !olderMessages.Any())
                    {
                        return;
                    }

                    await DisplayMessages(olderMessages);
                }

                EventManager.RaiseEvent(this, EventArgs.Empty, nameof(NewPageLoaded), true);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                if (isErrorMessageShown == false)
                {
                    HandleApiException(e, nameof(LoadNextMessagesPage));
                    isErrorMessageShown = true;
                }
                else
                {
                    Logger.Error(string.Empty, e);
                }
            }
            finally
            {
                IsLoading = false;
                LoadNextMessagesPageCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Maps each model to a view model by type. Files get MessageFileViewModel. Call invite,
        /// join and leave messages get a status line naming the user whose id is in Content, or
        /// UnknownUser when the id does not parse or no profile is found. Call-ended messages parse
        /// a CallSummary JSON and resolve the caller and participants. Text gets a plain
        /// MessageViewModel. Types not listed here are not displayed.
        /// </summary>
        private async Task DisplayMessages(IEnumerable<MessageModel> items, bool newMessages = false)
        {
            if (items == null)
            {
                return;
            }

            var messageModels = new List<MessageViewModel>();

            foreach (MessageModel messageModel in items)
            {
                switch (messageModel.Type)
                {
                    case MessageType.File:
                        var fileMessageModel = new MessageFileViewModel(messageModel, NavigationService, fileAccess, repository, DialogService, fileManager, messageManager, deviceManager, apiService, accountManager, Logger);
                        fileMessageModel.Initialize();
                        messageModels.Add(fileMessageModel);
                        break;
                    case MessageType.UserInviteToCall:
                    case MessageType.UserJoinedCall:
                    case MessageType.UserLeftCall:
                        ProfileModel profile = null;

                        // This local userId shadows the field. It holds the id parsed from the
                        // message content, not the current user.
                        if (Guid.TryParse(messageModel.Content, out Guid userId))
                        {
                            profile = (await GetAndCacheProfiles(userId)).SingleOrDefault();
                        }

                        messageModels.Add(new StatusMessageViewModel(messageModel, profile == null ? AppResources.UnknownUser : profile.Name));
                        break;
                    case MessageType.CallEnded:
                        CallSummary callSummary = JsonConvert.DeserializeObject<CallSummary>(messageModel.Content);

                        List<ProfileModel> callProfiles = await GetAndCacheProfiles(callSummary.Caller);
                        ProfileModel caller = callProfiles.SingleOrDefault();

                        List<ProfileModel> profiles = await GetAndCacheProfiles(callSummary.Participants);

                        messageModels.Add(new StatusMessageViewModel(messageModel, callSummary.DurationInSeconds, caller, profiles));
                        break;
                    case MessageType.Text:
                        messageModels.Add(new MessageViewModel(messageModel));
                        break;
                }
            }

            await DisplayMessages(messageModels, newMessages);
        }

        /// <summary>
        /// Returns cached profiles first, then fetches all missing ids in one request and caches
        /// the results. Null input or only empty ids return an empty list without a request. For
        /// example, with A cached and B not, the result is A followed by whatever the server
        /// returns for B, and B is cached for next time. The order is cache hits first, then
        /// fetched profiles, not input order.
        /// </summary>
        private async Task<List<ProfileModel>> GetAndCacheProfiles(params Guid[] profileIds)
        {
            var result = new List<ProfileModel>();
            if (profileIds == null || profileIds.All(id => id == Guid.Empty))
            {
                return result;
            }

            // Taking a local reference means profiles fetched during the await go into the
            // dictionary that was current when the call started, even if Initialize assigns a new
            // one meanwhile.
            Dictionary<Guid, ProfileModel> cache = profileCache;

            result.AddRange(profileIds.Where(id => cache.ContainsKey(id)).Select(id => cache[id]));

            var profileIdsToLoad = profileIds.Where(id => cache.ContainsKey(id) == false).ToList();

            if (!profileIdsToLoad.Any())
            {
                return result;
            }

            IList<ProfileModel> newProfiles = await Manager.GetParticipants(profileIdsToLoad);

            foreach (var profile in newProfiles)
            {
                cache[profile.Id] = profile;
            }

            result.AddRange(newProfiles);

            return result;
        }

        /// <summary>
        /// Adds models that are not already in the manager's cache and not flagged IsNew to the
        /// in-memory cache and persists only those, then appends all items to the displayed list.
        /// If SQLite fails, the error is logged and the batch is not added to the displayed list.
        /// </summary>
        private async Task DisplayMessages(IEnumerable<MessageViewModel> items, bool newMessages = false)
        {
            try
            {
                if (items == null || !items.Any())
                {
                    return;
                }

                var cachedModelsToInsert = new List<MessageModel>();

                IList<MessageViewModel> messageViewModels = items as IList<MessageViewModel> ?? items.ToList();

                foreach (var message in messageViewModels)
                {
                    if (!messageManager.CachedMessages.Contains(message.Model) && !message.Model.IsNew)
                    {
                        cachedModelsToInsert.Add(message.Model);
                        messageManager.CachedMessages.Add(message.Model);
                    }
                }

                // reorder new list because we need to push older messages on top of list. Since DB returns ordered by asc,
                // new list will have first message older than it is in cache.
                if (cachedModelsToInsert.Any())
                {
                    // The comparison returns y.Id - x.Id, so a higher Id sorts first. For example,
                    // ids 5 and 9 give 4, which places 9 before 5.
                    messageManager.CachedMessages.Sort((x, y) => Convert.ToInt32(y.Id - x.Id));

                    await repository.InsertOrUpdateAllAsync(cachedModelsToInsert);
                }

                await messageManager.Messages.AddRange(messageViewModels);

                if (newMessages)
                {
                    EventManager.RaiseEvent(this, EventArgs.Empty, nameof(NewMessagesReceived), true);
                }
            }
            catch (SQLiteException e)
            {
                Logger.Error("Failed to persist messages in DB", e);
            }
        }

        /// <summary>
        /// Refreshes everything whose guard reads Connectivity.IsConnected: the call command, the
        /// send-enabled binding, and the send and file commands.
        /// </summary>
        private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs connectivityEvent)
        {
            RaiseCallPropertyChanged();
            RaisePropertyChanged(nameof(IsSendMessageEnabled));
            SendMessageCommand.RaiseCanExecuteChanged();
            SendFileCommand.RaiseCanExecuteChanged();
        }
    }
}
