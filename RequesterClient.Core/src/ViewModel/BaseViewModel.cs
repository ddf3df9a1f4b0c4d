/*
 * Provides the shared lifecycle for screen view models: injected services, back and help commands,
 * and a page identity each subclass supplies. Initialize cancels work left from the previous
 * visit, detaches and reattaches recorded event handlers, and opens a fresh back-navigation
 * cancellation source. NavigateBack and Cleanup cancel and detach again, and Cleanup also forgets
 * the handlers. Subclasses pass long-running work to RegisterTask so it can be cancelled and its
 * token sources disposed later. They route failures to HandleApiException, which maps each
 * exception type to a logout, a navigation or one error popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.Exception;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Service.Entities.Identity;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using Refit;
using SafeCommandAsync = SelmeVex.TeleService.RequesterClient.Core.Utils.SafeCommandAsync;
using SQLite;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel
{
    public abstract class BaseViewModel : SafeObservableObject
    {
        /// <summary>
        /// Guards pendingTasks and the swap of BackNavigationCts, since tasks may be registered
        /// from other threads while a cancellation sweep runs.
        /// </summary>
        private readonly object pendingTasksLock = new object();
        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while tasks are still
        /// being added.
        /// </summary>
        internal IEnumerable<Tuple<Task, CancellationTokenSource>> PendingTasks
        {
            get
            {
                lock (pendingTasksLock)
                {
                    return pendingTasks.ToArray();
                }
            }
        }
        private readonly List<Tuple<Task, CancellationTokenSource>> pendingTasks = new List<Tuple<Task, CancellationTokenSource>>();
        /// <summary>
        /// Set only by Initialize and set to null by each cancellation sweep, so it exists only
        /// while the page is active.
        /// </summary>
        internal CancellationTokenSource BackNavigationCts { get; private set; }
        /// <summary>
        /// Stays true while a popup from HandleApiException is open, so a second failure is only
        /// logged instead of stacking another dialog.
        /// </summary>
        protected bool IsErrorDisplayed { get; set; }

        /// <summary>
        /// Throws TaskCanceledException before Initialize or after a sweep has cleared the source,
        /// so work started in those windows fails as cancelled.
        /// </summary>
        protected CancellationToken BackNavigationCancellationToken => (BackNavigationCts ?? throw new TaskCanceledException("Back Navigation CTS is null. View model is not visibile.")).Token;

        protected ILogger Logger { get; }
        protected IDialogService DialogService { get; }
        protected INavigationServiceAsync NavigationService { get; }
        protected IConnectivity Connectivity { get; }
        protected INotificationManager NotificationManager { get; }
        protected IDeviceManager DeviceManager { get; }
        protected IDataManager Manager { get; }
        protected IMessenger MessengerInstance { get; }

        private bool isLoading;

        public virtual bool IsLoading { get => isLoading; protected set => Set(ref isLoading, value); }

        /// <summary>
        /// Back navigation is offered only on phone devices.
        /// </summary>
        public virtual bool IsBackButtonVisible => DeviceManager.IsPhone;

        public virtual SafeCommandAsync BackButtonCommand { get; }

        public virtual SafeCommandAsync ShowSmartHelpCommand { get; }

        /// <summary>
        /// Compares the navigation service's current page with this model's target, so it is false
        /// when another screen is on top.
        /// </summary>
        protected virtual bool IsCurrent => NavigationService.CurrentPage == NavigationTarget;

        protected abstract NavigationTarget NavigationTarget { get; }

        private readonly List<EventRegistrationInfo> events = new List<EventRegistrationInfo>();

        protected BaseViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IMessenger messenger
            ) : base()
        {
            Manager = manager;

            // Tags the logger with the runtime type name, so each derived view model logs under
            // its own name.
            Logger = logger.Tag(GetType().Name);
            DialogService = dialogService;
            NavigationService = navigationService;
            Connectivity = connectivity;
            NotificationManager = notificationManager;
            DeviceManager = deviceManager;
            MessengerInstance = messenger;

            BackButtonCommand = new SafeCommandAsync(BackButtonPressed);
            ShowSmartHelpCommand = new SafeCommandAsync(ShowSmartHelp);
        }

        public NavigationTarget GetNavigationTarget() => NavigationTarget;

        public virtual Task Initialize(object parameter = null)
        {
            // CancelAllPendingRequests is async void, but everything up to its first await runs
            // before it returns: the snapshot, clearing the list, nulling BackNavigationCts and
            // the cancels. The new source created below is therefore never caught by that sweep.
            CancelAllPendingRequests();
            // Detaches handlers from any earlier Initialize before they are attached again, so a
            // re-entered page does not receive each event twice.
            Reset();
            foreach (var info in events)
            {
                info.EventInfo.AddEventHandler(info.ParentObject, info.EventHandler);
            }
            Logger.Verbose($"Initialize with parameter: {parameter}");
            // A new source on every Initialize; the previous one was cancelled and is disposed by
            // the sweep started above.
            BackNavigationCts = new CancellationTokenSource();
            return Task.CompletedTask;
        }

        public virtual Task Resume(object parameter = null)
        {
            Logger.Verbose($"Resume {GetType().Name}");
            return Task.CompletedTask;
        }

        public virtual Task Suspend()
        {
            Logger.Verbose($"Suspend {GetType().Name}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancels work and detaches handlers but keeps the recorded list, so the next Initialize
        /// can reattach the same handlers.
        /// </summary>
        public virtual Task NavigateBack()
        {
            Logger.Verbose($"NavigateBack {GetType().Name}");
            CancelAllPendingRequests();
            Reset();
            return Task.CompletedTask;
        }

        public virtual Task BackButtonPressed()
        {
            Logger.Verbose($"BackButtonPressed {GetType().Name}");
            return NavigationService.GoBack();
        }

        public virtual Task ShowSmartHelp()
        {
            return DialogService.ShowHelpOverlay(NavigationTarget);
        }

        /// <summary>
        /// Final teardown: after events.Clear the handlers are gone for good, and a later
        /// Initialize attaches nothing unless they are registered again.
        /// </summary>
        public virtual void Cleanup()
        {
            Logger.Verbose($"Cleanup {GetType().Name}");
            CancelAllPendingRequests();
            UnregisterEvents();
            events.Clear();
        }

        internal virtual void Reset()
        {
            UnregisterEvents();
        }

        /// <summary>
        /// Returns the same task it was given, so a call can be wrapped inline, for example await
        /// RegisterTask(LoadAsync(cts.Token), cts).
        /// </summary>
        internal Task RegisterTask(Task task, CancellationTokenSource cts = null)
        {
            InternalRegisterTask(task, cts);
            return task;
        }
        internal Task<T> RegisterTask<T>(Task<T> task, CancellationTokenSource cts = null)
        {
            InternalRegisterTask(task, cts);
            return task;
        }

        protected void RegisterConnectivityEvent(ConnectivityChangedEventHandler handler)
        {
            RegisterEvent(nameof(Connectivity.ConnectivityChanged), Connectivity, handler);
        }

        /// <summary>
        /// Only records the subscription; the handler is attached at the next Initialize and
        /// detached by Reset or Cleanup.
        /// </summary>
        protected void RegisterEvent(string eventName, object objectWithEvent, EventHandler handler)
        {
            RegisterEvent(eventName, objectWithEvent, (Delegate)handler);
        }

        protected void RegisterEvent<TEventArgs>(string eventName, object objectWithEvent, EventHandler<TEventArgs> handler)
        {
            RegisterEvent(eventName, objectWithEvent, (Delegate)handler);
        }

        /// <summary>
        /// The caller's member name is filled in by the compiler and used only to prefix log lines.
        /// </summary>
        protected virtual async void HandleApiException(Exception ex, [System.Runtime.CompilerServices.CallerMemberName]string callerName = null)
        {
            if (IsErrorDisplayed)
            {
                Logger.Warn($"Unable to display error from {callerName} because another error is already shown", ex);
                return;
            }

            string message;
            switch (ex)
            {
                // Logs out first, then offers the reset page; this path returns without setting
                // IsErrorDisplayed.
                case PasswordResetRequiredException _:
                    await SimpleIoc.Default.GetInstance<ILogoutService>().EmergencyLogoutAsync(string.Empty);
                    var resetPasswordConfirmation = await DialogService.ShowTwoButtonDialog(
                        AppResources.ResetPasswordRequiredNotification,
                        AppResources.ErrorPopupTitle,
                        AppResources.ResetPasswordButtonTitle,
                        AppResources.GeneralCancel);
                    if (!resetPasswordConfirmation)
                    {
                        return;
                    }

                    await NavigationService.NavigateTo(NavigationTarget.ResetPasswordPage);
                    return;
                case ApiException apiException:
                    try
                    {
                        // Expects the body to be a JSON array of error descriptions and shows the
                        // first one. For example, content [{"Description":"Bad input"}] shows "Bad
                        // input", while an empty array, null content or unparsable text falls back
                        // to ErrorUnknown.
                        message = JsonConvert.DeserializeObject<IEnumerable<ErrorDescription>>(apiException.Content)?.FirstOrDefault()?.Description ?? AppResources.ErrorUnknown;
                    }
                    catch (Exception)
                    {
                        message = AppResources.ErrorUnknown;
                    }
                    break;
                case LockedOutException _:
                    await SimpleIoc.Default.GetInstance<ILogoutService>().EmergencyLogoutAsync(false);
                    message = ex.Message;
                    break;
                // Logs out and returns without a popup of its own.
                case InvalidCredentialsException _:
                    await SimpleIoc.Default.GetInstance<ILogoutService>().EmergencyLogoutAsync(true);
                    return;
                case AccessForbiddenException forbiddenException:
                    message = forbiddenException.Message;
                    break;
                case NotFoundException notFoundException:
                    message = notFoundException.Message;
                    break;
                // Cancellation is expected during navigation, so it is only logged and never
                // shown.
                case TaskCanceledException _:
                case OperationCanceledException _:
                    Logger.Warn($"[{callerName}]: Operation was canceled.");
                    return;
                case NoInternetException noInternetException:
                    message = noInternetException.Message;
                    Logger.Warn($"[{callerName}]: No internet. Operation could not be completed.", ex);
                    break;
                case SQLiteException _:
                    message = AppResources.ErrorInternalDatabase;
                    break;
                case HttpRequestException _:
                case WebException _:
                case SignalException _:
                message = AppResources.NoInternetConnection;
                    break;
                default:
                    message = AppResources.ErrorUnknown;
                    break;
            }

            // Being offline overrides every message chosen above. For example, a NotFoundException
            // raised while disconnected is shown as NoInternetConnection.
            if (!Connectivity.IsConnected)
            {
                message = AppResources.NoInternetConnection;
            }

            IsErrorDisplayed = true;
            if (message == AppResources.NoInternetConnection)
            {
                Logger.Error($"[{callerName}] Showing error popup for: {message}.", ex);
                // The no-connection dialog appears only on pre-login pages; elsewhere the error is
                // logged and nothing is shown. A false result from the dialog leads to the network
                // status page.
                if (this.NavigationTarget.IsPreLoginPage() &&
                    !await DialogService.ShowTwoButtonDialog(message, AppResources.ErrorPopupTitle, null, AppResources.ButtonMoreInfo))
                {
                    await NavigationService.NavigateTo(NavigationTarget.NetworkStatusPage);
                }
            }
            else
            {
                Logger.Error($"[{callerName}] Showing error popup for: {message}.", ex);
                await DialogService.ShowError(message);
            }

            // Cleared only after the dialog's await completes, which keeps the guard above in
            // force while the popup is open.
            IsErrorDisplayed = false;
        }

        private void RegisterEvent(string eventName, object objectWithEvent, Delegate handler)
        {
            // Looks the event up by name on the runtime type of the object, not on the declared
            // interface.
            var eventInfo = objectWithEvent.GetType().GetEvent(eventName);
            events.Add(new EventRegistrationInfo(eventInfo, objectWithEvent, handler));
        }

        private void UnregisterEvents()
        {
            foreach (var info in events)
            {
                info.EventInfo.RemoveEventHandler(info.ParentObject, info.EventHandler);
            }
        }

        /// <summary>
        /// Snapshots and clears the registered tasks, cancels their token sources, waits for them
        /// to finish, and then disposes every source it cancelled.
        /// </summary>
        private async void CancelAllPendingRequests()
        {
            var backNavigationCts = BackNavigationCts;
            List<Tuple<Task, CancellationTokenSource>> tasks;
            // PendingTasks takes the same lock again, which Monitor allows on the same thread.
            lock (pendingTasksLock)
            {
                tasks = PendingTasks.ToList();
                pendingTasks?.Clear();
                BackNavigationCts = null;
            }

            // Cancelled outside the lock, so callbacks registered on the token do not run while
            // the lock is held.
            backNavigationCts?.Cancel();

            // Skips the back-navigation source because it was cancelled above; Distinct prevents
            // calling Cancel twice on a shared source.
            foreach (var cts in tasks.Select(t => t.Item2).Distinct())
            {
                if (cts != null && !cts.IsCancellationRequested && !cts.Equals(backNavigationCts))
                {
                    cts.Cancel();
                }
            }

            try
            {
                // Awaiting WhenAll rethrows a fault if any task failed; it throws
                // TaskCanceledException only when the tasks were cancelled and none faulted.
                await Task.WhenAll(tasks.Select(t => t.Item1));
            }
            catch (TaskCanceledException _)
            {
                // The finally block still runs after this return, so the sources are disposed on
                // the cancelled path as well.
                return;
            }
            catch (Exception ex)
            {
                Logger.Warn("Exception thrown when attempting to cancel running tasks.", ex);
            }
            finally
            {
                // Disposed only after the tasks have settled, so no running task reads a disposed
                // token source.
                backNavigationCts?.Dispose();
                foreach (var cts in tasks.Where(t => t.Item2 != null && !t.Item2.Equals(backNavigationCts)).Distinct())
                {
                    cts.Item2.Dispose();
                }
            }
        }

        private void InternalRegisterTask(Task task, CancellationTokenSource cts = null)
        {
            // A null task is ignored and never enters the list.
            if (task == null)
            {
                return;
            }
            lock (pendingTasksLock)
            {
                pendingTasks.Add(new Tuple<Task, CancellationTokenSource>(task, cts));
            }
        }
    }
}
