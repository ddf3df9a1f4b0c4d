using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using TeleService.Shared.Permissions;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    // The viewmodel for the participants page of an incident.
    public class IncidentParticipantsViewModel : BaseNotificationViewModel
    {
        private readonly IAccountManager accountManager;
        private readonly IApiService apiService;
        private readonly IIncidentManager incidentManager;
        private readonly IFeatureConfigService featureConfigService;
        private readonly IGroupCallPeerManager groupCallPeerManager;
        private Guid userId;
        private bool isRefreshing;

        public ICommand RefreshParticipantsCommand { get; }

        // The back button is always visible on this page.
        public override bool IsBackButtonVisible => true;

        // The list of the participants.
        public List<LabelGroup<ProfileModelListViewItem>> Participants => GroupParticipants(incidentManager.IncidentParticipants);

        // Whether or not adding participants is allowed.
        public bool AddingParticipantsAllowed =>
            Incident?.ParticipantIds != null &&
            Incident.ParticipantIds.Contains(userId) &&
            Incident.ParticipantIds.Count < featureConfigService.FeatureConfig.MaximumIncidentParticipants &&
            Incident.Status == IncidentStatus.InProgress;

        // The command to add a participant to the incident.
        public ICommand AddParticipantCommand { get; }

        //The boolean value if the page is refreshing the participants after the main page did already load.
        public bool IsRefreshing
        {
            get => isRefreshing;
            private set => Set(ref isRefreshing, value);
        }

        protected override NavigationTarget NavigationTarget => NavigationTarget.IncidentParticipantsPage;
        
        // Get the selected incident from the incidentManager.
        private Incident Incident => incidentManager.SelectedIncident;

        public IncidentParticipantsViewModel(
            IDataManager manager,
            INavigationServiceAsync navigationService,
            ILogger logger,
            IDialogService dialogService,
            INotificationManager notificationManager,
            IConnectivity connectivity,
            IDeviceManager deviceManager,
            IAccountManager accountManager,
            IApiService apiService,
            IIncidentManager incidentManager,
            IFeatureConfigService featureConfigService,
            IMessenger messenger,
            IGroupCallPeerManager groupCallPeerManager)
            : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.accountManager = accountManager;
            this.apiService = apiService;
            this.incidentManager = incidentManager;
            this.featureConfigService = featureConfigService;
            this.groupCallPeerManager = groupCallPeerManager;

            RefreshParticipantsCommand = new SafeCommandAsync(OnRefresh);
            AddParticipantCommand = new SafeCommandAsync(() => NavigationService.NavigateTo(NavigationTarget.AddParticipantsPage, Incident));
            // Both selecting another incident and updating the selected one re-raise the bound
            // properties.
            RegisterEvent(nameof(this.incidentManager.SelectedIncidentChanged), this.incidentManager, OnIncidentChanged);
            RegisterEvent(nameof(this.incidentManager.SelectedIncidentUpdated), this.incidentManager, OnIncidentChanged);
        }
        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // Get the incident from the parameter.
            if (parameter is Incident incident)
            {
                // The user id is loaded before the incident is selected. The selection events
                // re-evaluate AddingParticipantsAllowed and the grouping, and both of these read
                // userId.
                userId = await accountManager.GetUserId();
                await incidentManager.SelectIncident(incident);
                await OnRefresh();
            }
        }

        // HandleParticipantSubMenu shows the possible actions for the participant.
        private async Task HandleParticipantSubMenu(ProfileModel participant)
        {
            // Options are keyed by their display text, so each action appears at most once.
            Dictionary<string, AutomationIdContainer<ParticipantSubMenuSelection>> options = new Dictionary<string, AutomationIdContainer<ParticipantSubMenuSelection>>();

            // Add the remove participant menu item if the participant could be removed.
            if (CanRemoveParticipant(participant))
            {
                options.Add(AppResources.ParticipantRemove, AutomationIdContainer<ParticipantSubMenuSelection>.Create(ParticipantSubMenuSelection.Remove, "participantListScreen_optionsRemove_button"));
            }

            // Add the handover incident menu item if the participant could receive the incident.
            if (CanHandoverIncident(participant))
            {
                options.Add(AppResources.HandoverIncident, AutomationIdContainer<ParticipantSubMenuSelection>.Create(ParticipantSubMenuSelection.Handover, "participantListScreen_optionsHandover_button"));
            }

            // If no option exists do not try to show it do the user.
            if (!options.Any())
            {
                return;
            }

            AutomationIdContainer<ParticipantSubMenuSelection> selectedOption = await DialogService.ShowActionSheet(options);
            // Null means the action sheet was dismissed without a choice.
            if (selectedOption == null)
            {
                return;
            }

            switch (selectedOption.Element)
            {
                case ParticipantSubMenuSelection.Remove:
                    await RemoveParticipant(participant);
                    break;
                case ParticipantSubMenuSelection.Handover:
                    await HandoverIncident(participant);
                    break;
            }
        }

        // CanHandoverIncident returns true if the given participant can receive the incident.
        private bool CanHandoverIncident(ProfileModel participant) => 
            participant.Id != userId &&
            Incident.Creator != participant.Id &&
            Incident.Owner == userId &&
            participant.UserType == UserType.Mobile;

        // HandoverIncident hands over the incident to the given participant.
        //  This will set the owner of the incident to the given participant.
        private async Task HandoverIncident(ProfileModel participant)
        {
            bool handOver = await DialogService.ShowTwoButtonDialog(
                                AppResources.HandoverIncidentDialogMessage,
                                AppResources.HandoverIncidentDialogTitle,
                                AppResources.HandoverIncident,
                                AppResources.GeneralCancel);
            if (!handOver)
            {
                return;
            }

            try
            {
                IsRefreshing = true;

                // RegisterTask with the back navigation token ties the request to this page.
                await RegisterTask(apiService.HandoverIncidentOwnership(Incident.Id, participant.Id, BackNavigationCancellationToken));
                // The owner is set locally only after the API call succeeds. This way
                // CanHandoverIncident and the grouping see the new owner even before the incident
                // reload finishes. If the call throws, the local owner is left unchanged.
                Incident.Owner = participant.Id;
                await Manager.UpdateIncident(Incident.Id);
            }
            catch (Exception e)
            {
                HandleApiException(e, nameof(HandoverIncident));
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        // CanRemoveParticipant returns true if the given participant could be removed.
        //  The participant must not be the current user, the incident creator or the owner.
        private bool CanRemoveParticipant(ProfileModel participant)
        {
            // The current user must be a participant and hold the remove permission. Creator and
            // owner can never be removed, and neither can the user themselves.
            if (Incident.ParticipantIds.Contains(userId) &&
                accountManager.HasPermission(Permission.RemoveIncidentParticipants) &&
                !userId.Equals(participant.Id) &&
                !participant.Id.Equals(Incident.Creator) &&
                !participant.Id.Equals(Incident.Owner))
            {
                return true;
            }

            return false;
        }

        // RemoveParticipant removes the given participant from the incident.
        private async Task RemoveParticipant(ProfileModel participant)
        {
            // If a peer belongs to the remove participant we must not remove him.
            if (groupCallPeerManager.IncidentId == Incident.Id && groupCallPeerManager.Peers.Any(p => p.Profile.Id == participant.Id))
            {
                await DialogService.ShowError(AppResources.ErrorRemoveParticipantInACall);
                return;
            }

            bool remove = await DialogService.ShowTwoButtonDialog(
                                AppResources.RemoveParticipantDialogMessage,
                                AppResources.RemoveParticipantDialogTitle,
                                AppResources.ParticipantRemove,
                                AppResources.GeneralCancel);
            if (!remove)
            {
                return;
            }

            try
            {
                IsRefreshing = true;

                // The incident is reloaded only after a successful removal. Its update events then
                // refresh the participant groups.
                await RegisterTask(apiService.RemoveParticipant(Incident.Id, participant.Id, BackNavigationCancellationToken));
                await Manager.UpdateIncident(Incident.Id);
            }
            catch (Exception e)
            {
                HandleApiException(e, nameof(RemoveParticipant));
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        // Handle refreshing of the participants.
        private async Task OnRefresh()
        {
            IsRefreshing = true;
            await Manager.UpdateIncident(Incident.Id);
            IsRefreshing = false;
        }

        private List<LabelGroup<ProfileModelListViewItem>> GroupParticipants(IList<ProfileModel> profiles)
        {
            // A missing participant list gives the view null rather than an empty group list.
            if (profiles == null)
            {
                return null;
            }

            // Find the creator and owner of the incident to show them in their own group.
            ProfileModel owner = profiles.FirstOrDefault(p => p.Id == Incident?.Owner);
            ProfileModel creator = profiles.FirstOrDefault(p => p.Id == Incident?.Creator);

            List<LabelGroup<ProfileModelListViewItem>> grouped = profiles
                .Select(p => new ProfileModelListViewItem(p, null, HandleParticipantSubMenu, CanRemoveParticipant(p) || CanHandoverIncident(p)))
                .GroupBy(item => GetGroupName(item.Model, creator, owner))
                .ToDictionary(pair => pair.Key, pair => pair.ToList())
                .Select(pair => new LabelGroup<ProfileModelListViewItem>(pair.Key, pair.Value))
                .ToList();

            // Groups end up ordered creator, owner, others. The comparer only ranks against the
            // creator and others titles, so the owner group falls between them.
            grouped.Sort(SortParticipantGroups);
            return grouped;
        }

        /// <summary>
        /// Returns -1 whenever first is the creator group and 1 whenever first is the others group.
        /// Any pair that involves neither of these compares equal.
        /// </summary>
        private int SortParticipantGroups(LabelGroup<ProfileModelListViewItem> first, LabelGroup<ProfileModelListViewItem> second)
        {
            if (first.Title.Equals(AppResources.IncidentParticipantsCreatorGroupName))
            {
                return -1;
            }

            if (first.Title.Equals(AppResources.IncidentParticipantsOthersGroupName) || second.Title.Equals(AppResources.IncidentParticipantsCreatorGroupName))
            {
                return 1;
            }

            return 0;
        }

        // Get the name for the group of the given incident model.
        //  If the attached profile is the creator or the owner let him appear in another group.
        private string GetGroupName(ProfileModel model, ProfileModel creator, ProfileModel owner)
        {
            if (creator != null && creator.Id.Equals(model.Id))
            {
                return AppResources.IncidentParticipantsCreatorGroupName;
            }
            else if (owner != null && owner.Id.Equals(model.Id))
            {
                return AppResources.IncidentParticipantsOwnerGroupName;
            }
            else
            {
                return AppResources.IncidentParticipantsOthersGroupName;
            }
        }

        // Handle the case where another incident was selected.
        // Update the participants
        private void OnIncidentChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(AddingParticipantsAllowed));
            RaisePropertyChanged(nameof(Participants));
        }
    }
}
