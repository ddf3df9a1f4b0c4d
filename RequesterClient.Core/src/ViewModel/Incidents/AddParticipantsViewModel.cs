/*
 * Lets the user search user profiles and add them as participants to the incident currently
 * selected in the incident manager. Initialize can pass an incident to select. The search and add
 * steps read the selection through the Incident property, so an incident should be selected before
 * either runs. Search results skip contacts already listed and are marked by whether the profile
 * already participates. Adding checks the configured participant limit, calls the API, reloads the
 * incident through the data manager and reports the outcome in a dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Profile;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    public class AddParticipantsViewModel : BaseAddProfilesViewModel
    {
        private readonly IApiService apiService;
        private readonly IIncidentManager incidentManager;
        private readonly IFeatureConfigService featureConfigService;
        private ContactListViewItem selectedContact;

        public override ContactListViewItem SelectedContact
        {
            get => selectedContact;
            set => Set(ref selectedContact, value);
        }

        public override bool IsBackButtonVisible => true;

        /// <summary>
        /// Reads the incident manager's selection on every access, so each step sees whatever
        /// incident is selected at that moment.
        /// </summary>
        private Model.Incident.Incident Incident => incidentManager.SelectedIncident;

        public AddParticipantsViewModel(IDataManager manager, INavigationServiceAsync navigationService, Logger.ILogger logger, IDialogService dialogService, IDeviceManager deviceManager, Notifications.INotificationManager notificationManager, IConnectivity connectivity, IApiService apiService, IIncidentManager incidentManager, IMessenger messenger, IFeatureConfigService featureConfigService) : base(manager, navigationService, logger, dialogService, apiService, deviceManager, notificationManager, connectivity, messenger)
        {
            this.apiService = apiService;
            this.incidentManager = incidentManager;
            this.featureConfigService = featureConfigService;
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);

            // A parameter that is not an incident, including null, leaves the incident manager's
            // current selection unchanged.
            if (!(parameter is Model.Incident.Incident incident))
            {
                return;
            }

            await incidentManager.SelectIncident(incident);
        }

        protected override NavigationTarget NavigationTarget => NavigationTarget.AddParticipantsPage;

        protected override Task<global::TeleService.Shared.ApiModel.PagedModel<Remote.Sdk.Models.UserProfile>> SearchProfiles(string searchValue, int pageNumber, int pageCount, System.Threading.CancellationToken cancellationToken)
        {
            // Scopes the search to the realm of the selected incident, read directly from the
            // incident manager.
            return apiService.SearchProfiles(searchValue, pageNumber, pageCount, cancellationToken, incidentManager.SelectedIncident.RealmId);
        }

        protected override Task ProgressSearchResult(global::TeleService.Shared.ApiModel.PagedModel<Remote.Sdk.Models.UserProfile> profiles)
        {
            if (Incident == null)
            {
                return null;
            }

            // Keyed by profile id, so a later page that repeats an already listed profile adds no
            // second row for it.
            var existingContacts = Contacts.ToLookup(contact => contact.Model.Id);

            foreach (var profile in profiles.PageList)
            {
                if (existingContacts.Contains(profile.Id))
                {
                    continue;
                }

                // The last constructor argument is true only for profiles not yet in the
                // incident's ParticipantIds. A profile whose id is already there gets false.
                var permitCanBeRoutedTo = Incident.ParticipantIds.Contains(profile.Id);

                Contacts.Add(new ContactListViewItem(new Contact(profile), null, AddContactCommand, !permitCanBeRoutedTo));
            }

            return Task.FromResult(0);
        }

        protected override async Task AddToProfiles(ContactListViewItem contact)
        {
            if (Incident == null || contact.Model.Id == Guid.Empty)
            {
                return;
            }

            // Checks the locally known participant list. With a maximum of 10 and 10 participants
            // already present, the error dialog is shown and no API call is made.
            if (Incident.ParticipantIds.Count >= featureConfigService.FeatureConfig.MaximumIncidentParticipants)
            {
                await DialogService.ShowError(AppResources.MaximumIncidentParticipantsReached);
                return;
            }

            try
            {
                IsLoading = true;
                await RegisterTask(apiService.AddParticipant(Incident.Id, contact.Model.Id, BackNavigationCancellationToken));
                
                // Runs only after AddParticipant completed without throwing. A failure in either
                // call lands in the catch below, which logs it and shows the failure dialog.
                await Manager.UpdateIncident(Incident.Id);

                contact.IsSubmenuVisible = false;
                await DialogService.ShowSingleButtonDialog(AppResources.AddParticipantSuccess, AppResources.SuccessPopupTitle);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to add participant", e);
                await DialogService.ShowError(AppResources.AddParticiapantFailed);
            }
            finally
            {
                // Resets the loading flag whether adding succeeded or failed. The early returns
                // above leave before the flag is ever set.
                IsLoading = false;
            }
        }
    }
}
