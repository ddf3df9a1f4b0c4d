/*
 * Shows one incident and lets its creator or owner edit the title and description, change the
 * status, open the participant list or leave the incident. The incident itself lives in the
 * incident manager. Initialize subscribes to its SelectedIncidentChanged event, selects the
 * incident passed in and copies its title and description into editable properties; Reset
 * unsubscribes again. The header button toggles edit mode, and leaving edit mode validates the
 * input and, when something differs, pushes the changes through the API service and the data
 * manager. Status changes go through IncidentTransitionExtension. Leaving is guarded by checks for
 * participation, a running group call on this incident and the user's role.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.Validation;
using SelmeVex.TeleService.RequesterClient.Core.Validation.Pages.Incident;
using GalaSoft.MvvmLight.Messaging;
using IncidentStatusKind = SelmeVex.TeleService.RequesterClient.Core.Model.Incident.IncidentStatus;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    /// <summary>
    /// Navigation parameter that tells Initialize which incident to select. Without it, the
    /// manager's current selection is shown unchanged.
    /// </summary>
    public class IncidentDetailParameter
    {
        public IncidentDetailParameter(Incident incident)
        {
            Incident = incident;
        }

        public Incident Incident { get; }
    }

    public class IncidentDetailViewModel : BaseNotificationViewModel
    {
        private readonly IAccountManager accountManager;
        private readonly IApiService apiService;
        private readonly IGroupCallManager groupCallManager;

        public IIncidentManager IncidentManager { get; }

        /// <summary>
        /// Starts as true, but Reset sets it to false, so every later visit begins outside edit
        /// mode.
        /// </summary>
        private bool editMode = true;
        private string validationErrors;

        private string title;
        public string Title
        {
            get => title;
            set => Set(ref title, value);
        }

        private string description;

        public string Description
        {
            get => description;
            set => Set(ref description, value);
        }

        public string ValidationErrors
        {
            get => validationErrors;

            set => Set(ref validationErrors, value);
        }

        public bool EditMode
        {
            get => editMode;

            private set
            {
                if (Set(ref editMode, value))
                {
                    RaisePropertyChanged(nameof(HeaderButtonText));
                }
            }
        }

        /// <summary>
        /// Editing requires the current account to be the creator or the owner, and the incident
        /// must not be closed. Before Initialize loads the account model, the ids are compared
        /// against null.
        /// </summary>
        public bool IsEditAllowed => (SelectedIncident.Creator == accountModel?.Id ||
                                      SelectedIncident.Owner == accountModel?.Id) &&
                                     SelectedIncident.Status != IncidentStatusKind.Closed;

        private AccountModel accountModel;

        public string HeaderButtonText => EditMode ? AppResources.DoneLabel : AppResources.AccountDataEditButton;

        public ICommand HeaderButtonCommand { get; }

        public ICommand SelectIncidentStateCommand { get; }

        public ICommand IncidentParticipantsCommand { get; }

        public SafeCommandAsync LeaveIncidentCommand { get; }
        
        public override bool IsBackButtonVisible => true;

        public string IncidentStatus

        {
            get
            {
                // Any status other than the three listed maps to an empty label.
                switch (SelectedIncident.Status)
                {
                    case IncidentStatusKind.Closed:
                        return AppResources.IncidentStateClosed;
                    case IncidentStatusKind.InProgress:
                        return AppResources.IncidentStateInProgress;
                    case IncidentStatusKind.Open:
                        return AppResources.IncidentStateOpen;
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Null when the participant list is not loaded or contains nobody with the owner's id.
        /// OnIncidentChanged re-raises this property and the creator name.
        /// </summary>
        public string IncidentOwnerName => 
            IncidentManager.IncidentParticipants?.FirstOrDefault(p => p.Id == SelectedIncident.Owner)?.Name;
        
        public string IncidentCreatorName => 
            IncidentManager.IncidentParticipants?.FirstOrDefault(p => p.Id == SelectedIncident.Creator)?.Name;

        protected override NavigationTarget NavigationTarget => NavigationTarget.IncidentDetailPage;
        
        private Incident SelectedIncident => IncidentManager.SelectedIncident;

        public IncidentDetailViewModel(IDataManager manager, INavigationServiceAsync navigationService, ILogger logger,
            IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity,
            IDeviceManager deviceManager, IAccountManager accountManager, IApiService apiService,
            IIncidentManager incidentManager, IMessenger messenger, IGroupCallManager groupCallManager)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager,
                messenger)
        {
            this.accountManager = accountManager;
            this.apiService = apiService;
            this.groupCallManager = groupCallManager;
            IncidentManager = incidentManager;
            SelectIncidentStateCommand = new SafeCommandAsync(ChangeIncidentStatus);
            HeaderButtonCommand = new SafeCommandAsync(ChangeEditMode);
            IncidentParticipantsCommand = new SafeCommandAsync(IncidentParticipantsSelected);
            LeaveIncidentCommand = new SafeCommandAsync(LeaveIncidentAsync);
        }

        public override async Task Initialize(object parameter = null)
        {
            // This call runs outside the try, so a failure here is not caught and does not lead to
            // the error dialog below.
            await base.Initialize(parameter);
            try
            {
                 // The handler is attached on every Initialize and removed in Reset. While the
                 // page is shown, it keeps the status, names and edit rights current.
                 IncidentManager.SelectedIncidentChanged += OnIncidentChanged;

                // get user model from account manager
                accountModel = await accountManager.GetCachedAccountModel();

                // Enable or disable editing
                RaisePropertyChanged(nameof(IsEditAllowed));

                // parameter is null for an incoming call incident
                if (parameter is IncidentDetailParameter incidentDetailParameter)
                {
                    // needed for the incident title if page is displayed again
                    await IncidentManager.SelectIncident(incidentDetailParameter.Incident);
                    Title = SelectedIncident?.Title;
                    Description = SelectedIncident?.Description;
                }
            }
            catch (Exception e)
            {
                // Any failure while loading is treated as fatal for this page: the error is
                // logged, the user is told, and navigation goes back to the main page.
                Logger.Error("", e);
                // If we are here, something really bad has happened, so show an error and go back until 'MainPage'.
                await DialogService.ShowSingleButtonDialog(AppResources.IncidentLoadErrorMessage,
                    AppResources.ErrorPopupTitle);
                await NavigationService.GoBackUntil(NavigationTarget.MainPage);
            }
        }

        public override void Cleanup()
        {
            // Reset runs before the base cleanup, so the event handler is detached and the fields
            // are cleared first.
            Reset();
            base.Cleanup();
        }

        internal override void Reset()
        {
            base.Reset();
            EditMode = false;
            Title = string.Empty;
            Description = string.Empty;
            ValidationErrors = string.Empty;
            IncidentManager.SelectedIncidentChanged -= OnIncidentChanged;
        }

        private async Task IncidentParticipantsSelected()
        {
            await NavigationService.NavigateTo(NavigationTarget.IncidentParticipantsPage, SelectedIncident);
        }

        /// <summary>
        /// Offers only the transitions the extension allows for this incident and account. If none
        /// are available or the sheet is dismissed, the method ends without a message. Errors are
        /// logged and passed to HandleApiException.
        /// </summary>
        private async Task ChangeIncidentStatus()
        {
            try
            {
                var possibleTransitions =
                    IncidentTransitionExtension.GetPossibleIncidentStatusTransitions(SelectedIncident, accountModel);
                if (possibleTransitions == null || possibleTransitions.Count == 0)
                {
                    return;
                }

                var selectedTransition = await DialogService.ShowActionSheet(possibleTransitions);
                if (selectedTransition == null)
                {
                    return;
                }

                await IncidentTransitionExtension.ChangeIncidentStatus(SelectedIncident, accountModel.Id,
                    selectedTransition.Element, apiService, Manager);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to change incident status", e);
                HandleApiException(e, nameof(ChangeIncidentStatus));
            }
        }

        /// <summary>
        /// Leaving edit mode first validates and saves. A validation failure, or a save already in
        /// progress, returns inside the try, which skips the toggle at the end, so the user stays
        /// in edit mode. A save that throws is reported but still ends edit mode. Entering edit
        /// mode only flips the flag.
        /// </summary>
        private async Task ChangeEditMode()
        {
            try
            {
                if (EditMode)
                {
                    if (!Validate() || IsLoading)
                    {
                        return;
                    }

                    IsLoading = true;
                    // SaveData returns false when nothing differs, so the incident's change
                    // notifications are raised only after a real update.
                    if (await SaveData())
                    {
                        // Only raise the property changed if data was submitted to the server
                        // This avoids flackering for picker order when the edit mode is changed
                        RaisePropertyChanged(nameof(SelectedIncident));
                        SelectedIncident.RaisePropertyChanged();
                    }

                    IsLoading = false;
                }
            }
            catch (Exception e)
            {
                HandleApiException(e, nameof(ChangeEditMode));
            }
            finally
            {
                IsLoading = false;
            }

            EditMode = !EditMode;
            RaisePropertyChanged(nameof(HeaderButtonText));
        }

        private void OnIncidentChanged(object sender, EventArgs eventArgs)
        {
            var selectedIncident = IncidentManager.SelectedIncident;

            // An incident could have been closed in the meantime. That's why the edit mode has to be changed here.
            if (selectedIncident.Status == IncidentStatusKind.Closed && EditMode)
            {
                EditMode = false;
                Title = selectedIncident.Title;
                Description = selectedIncident.Description;
            }

            // These getters read the manager's incident directly, so they are refreshed after
            // every change event.
            RaisePropertyChanged(nameof(IncidentCreatorName));
            RaisePropertyChanged(nameof(IncidentOwnerName));
            RaisePropertyChanged(nameof(IsEditAllowed));
            RaisePropertyChanged(nameof(IncidentStatus));
        }

        /// <summary>
        /// Sends the title and the description as separate API calls, each only when it differs
        /// from the incident, and copies the value into the incident after its call succeeds. If
        /// the description call fails, the title has already been saved. Example: editing only the
        /// description gives one API call, then Manager.UpdateIncident, then true; editing nothing
        /// gives no calls and false.
        /// </summary>
        private async Task<bool> SaveData()
        {
            var titleChanged = SelectedIncident.Title != Title;
            if (titleChanged)
            {
                await RegisterTask(apiService.UpdateIncidentTitle(SelectedIncident.Id, Title,
                    BackNavigationCancellationToken));

                SelectedIncident.Title = Title;
            }

            var descriptionChanged = SelectedIncident.Description != Description;
            if (descriptionChanged)
            {
                await RegisterTask(apiService.UpdateIncidentDescription(SelectedIncident.Id, Description,
                    BackNavigationCancellationToken));

                SelectedIncident.Description = Description;
            }

            if (!titleChanged && !descriptionChanged)
            {
                return false;
            }
            
            await Manager.UpdateIncident(SelectedIncident, true, false);
            return true;
        }

        private bool Validate()
        {
            var validator = new IncidentDetailsValidator(this);
            var failures = validator.Validate();
            // ValidationErrors is assigned on every check, so a passing check also replaces the
            // previous message.
            ValidationErrors = validator.GetValidationErrorMessage(failures);
            if (failures.Count == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The checks run in order: membership, a running group call on this same incident, then
        /// the rule for creator or owner. The first check that fails shows its error and stops the
        /// method. The leave request is sent only after the user confirms, and back navigation can
        /// cancel it.
        /// </summary>
        private async Task LeaveIncidentAsync()
        {
            try
            {
                // Check if user is a participant of the incident:

                if (!SelectedIncident.ParticipantIds.Contains(accountModel.Id))
                {
                    await DialogService.ShowError(AppResources.ErrorLeaveIncidentNotParticipant);
                    return;
                }

                // Check if group call is running:

                if (groupCallManager.IsCallActive && groupCallManager.Incident.Id == SelectedIncident.Id)
                {
                    await DialogService.ShowError(AppResources.ErrorLeaveIncidentInACall);
                    return;
                }

                // Check if current user isn't the creator or owner of the incident :

                if (SelectedIncident.Owner == accountModel.Id || SelectedIncident.Creator == accountModel.Id)
                {
                    await DialogService.ShowError(AppResources.ErrorCreatorOrOwnerCannotLeave);
                    return;
                }

                // Ask the user:
                if (!(await DialogService.ShowTwoButtonDialog(AppResources.LeaveIncidentConfirmationMessage,
                    AppResources.LeaveIncidentConfirmationTitle, AppResources.LeaveIncidentLabel,
                    AppResources.GeneralCancel)))
                {
                    return;
                }

                // IsLoading is set only when the request is about to run. The finally block clears
                // it on every path.
                IsLoading = true;
                
                await RegisterTask(Manager.LeaveIncident(SelectedIncident, BackNavigationCancellationToken));
            }
            catch (Exception e)
            {
                HandleApiException(e, nameof(LeaveIncidentAsync));
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
