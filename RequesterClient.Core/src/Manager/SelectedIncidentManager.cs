/*
 * Tracks the one incident the user has open, together with its participant profiles and a subtitle
 * built from their names, all as observable properties. SelectIncident sets the incident and loads
 * its participants. Incident updates and removals from the data manager, and account model
 * changes, keep that state current, raising SelectedIncidentChanged or SelectedIncidentUpdated.
 * When the selected incident is removed, the state is cleared, a dialog is shown unless the
 * removal reports DidLeave, and navigation goes back to the main page if an incident page is open.
 */
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs;
using SelmeVex.TeleService.RequesterClient.Core.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager 
{
    public class SelectedIncidentManager : SafeObservableObject, IIncidentManager 
    {
        /// <summary>
        /// Pages that display the selected incident. If the incident is removed while one of them
        /// is current, navigation returns to MainPage.
        /// </summary>
        private static readonly List<NavigationTarget> SelectedIncidentPages = new List<NavigationTarget>
        {
            NavigationTarget.IncidentPage,
            NavigationTarget.IncidentDetailPage,
            NavigationTarget.IncidentParticipantsPage,
            NavigationTarget.AddParticipantsPage,
            NavigationTarget.VideoPreviewPage,
            NavigationTarget.ImagePreviewPage,
            NavigationTarget.FileViewerPage
        };

        private readonly IDataManager manager;
        private readonly IAccountManager accountManager;
        private readonly INavigationServiceAsync navigationService;
        private readonly ILogger logger;

        private Incident selectedIncident;
        private ReadOnlyCollection<ProfileModel> incidentParticipants;
        private string incidentParticipantsTitle;


        public Incident SelectedIncident {
            get {
                return selectedIncident;
            }
            private set {
                Set(ref selectedIncident, value);
            }
        }

        public string IncidentSubTitle {
            get {
                return incidentParticipantsTitle;
            }
            private set {
                Set(ref incidentParticipantsTitle, value);
            }
        }

        public ReadOnlyCollection<ProfileModel> IncidentParticipants {
            get {
                return incidentParticipants;
            }
            private set {
                Set(ref incidentParticipants, value);
            }
        }

        public event EventHandler SelectedIncidentChanged;
        public event EventHandler SelectedIncidentUpdated;

        public SelectedIncidentManager(ILogger logger, IDataManager manager, IAccountManager accountManager,
                                       INavigationServiceAsync navigationService) {
            this.logger = logger;
            this.manager = manager;
            this.accountManager = accountManager;
            this.navigationService = navigationService;

            this.manager.IncidentUpdated += OnIncidentUpdated;
            this.manager.IncidentRemoved += OnIncidentRemoved;
            this.accountManager.AccountModelUpdated += UpdateAccountModel;
        }

        /// <summary>
        /// Throws on null and returns early when the same reference is already selected.
        /// </summary>
        public async Task SelectIncident(Incident incident)
        {
            if (incident == null) {
                throw new ArgumentNullException(nameof(incident));
            }

            if (selectedIncident == incident) {
                return;
            }

            // When Set reports no change (an equal but different object), the field is still
            // replaced and PropertyChanged raised, but participants are not reloaded and no event
            // is raised.
            if (!Set(nameof(SelectedIncident), ref selectedIncident, incident)) {
                selectedIncident = incident;
                RaisePropertyChanged(nameof(SelectedIncident));
            }
            else {
                // Participants must be loaded before the subtitle is built, because
                // UpdateIncidentSubTitle reads IncidentParticipants.
                await UpdateParticipants();
                var userId = await accountManager.GetUserId();
                UpdateIncidentSubTitle(userId);
                SelectedIncidentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Throws when nothing is selected. It raises SelectedIncidentUpdated rather than
        /// SelectedIncidentChanged.
        /// </summary>
        public async Task UpdateParticipants()
        {
            if (selectedIncident == null) {
                throw new Exception("Incident not selected");
            }
            var participants = await manager.GetParticipants(selectedIncident.ParticipantIds);
            IncidentParticipants = new ReadOnlyCollection<ProfileModel>(participants);
            SelectedIncidentUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void Reset()
        {
            IncidentParticipants = null;
            SelectedIncident = null;
            IncidentSubTitle = null;
        }

        /// <summary>
        /// Reloads participants only when an incident and its participants are loaded and the
        /// current user is one of them. Failures are logged at debug level and otherwise ignored.
        /// </summary>
        private async void UpdateAccountModel(object sender, AccountModel e)
        {
            if (selectedIncident == null || incidentParticipants == null) {
                return;
            }
            try {
                var ownUserId = await accountManager.GetUserId();
                if (IncidentParticipants == null || !IncidentParticipants.Any(x => x.Id.Equals(ownUserId))) {
                    return;
                }
                await UpdateParticipants();
            }
            catch (Exception ex) {
                logger.Debug("Unable to update participants", ex);
            }
        }

        /// <summary>
        /// Ignores incidents other than the selected one. It updates the incident with raiseEvent
        /// false so that SelectedIncidentChanged fires once, after the participants and subtitle
        /// have been updated.
        /// </summary>
        private async Task UpdateSelectedIncidentAndParticipants(Incident incident, IList<ProfileModel> participants)
        {
            if (incident == null || SelectedIncident == null || SelectedIncident.Id != incident.Id) {
                return;
            }
            UpdatedSelectedIncident(incident, raiseEvent: false);
            IncidentParticipants = new ReadOnlyCollection<ProfileModel>(participants);
            var accountId = await accountManager.GetUserId();
            UpdateIncidentSubTitle(accountId);
            SelectedIncidentChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdatedSelectedIncident(Incident incident, bool raiseEvent = true)
        {
            if (incident == null || SelectedIncident == null || incident.Id != SelectedIncident.Id) {
                return;
            }
            SelectedIncident = incident;
            if (!raiseEvent) {
                return;
            }
            SelectedIncidentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Leaves out the current user. If no one else is left, the subtitle is NoIncidentOwnerYet.
        /// Otherwise the others are ranked creator 0, owner 1, everyone else 2, so participants A
        /// (owner), B and C (creator) become C, A, B. List.Sort is not stable, so the order among
        /// rank-2 participants may change.
        /// </summary>
        private void UpdateIncidentSubTitle(Guid currentUserAccountId)
        {
            // IncidentParticipants must be non-null here. Both callers set it just before calling.
            var participants = IncidentParticipants.Where(p => p.Id != currentUserAccountId).ToList();
            if (!participants.Any()) {
                IncidentSubTitle = AppResources.NoIncidentOwnerYet;
                return;
            }
            var owner = participants.FirstOrDefault(p => p.Id == SelectedIncident?.Owner);
            var creator = participants.FirstOrDefault(p => p.Id == SelectedIncident?.Creator);
            Func<ProfileModel, int> rank = p => p.Id == creator?.Id ? 0 : p.Id == owner?.Id ? 1 : 2;
            participants.Sort((x, y) => rank(x).CompareTo(rank(y)));
            IncidentSubTitle = participants.GetProfileNamesAsString();
        }

        private async void OnIncidentUpdated(object sender, UpdateIncidentEventArgs args)
        {
            if (args?.Incident == null) {
                return;
            }
            await UpdateSelectedIncidentAndParticipants(args.Incident, args.IncidentParticipants);
        }

        private async void OnIncidentRemoved(object sender, RemoveIncidentEventArgs args)
        {
            // Returns unless the removed id is non-null and matches the selected incident. With
            // nothing selected, a non-null id fails the match and returns.
            if (args?.IncidentId != SelectedIncident?.Id || args?.IncidentId == null) {
                return;
            }
            if (!args.DidLeave) {
                // The dialog service is fetched from the SimpleIoc container, and the incident id
                // is inserted into the message format.
                SimpleIoc.Default.GetInstance<IDialogService>().ShowSingleButtonDialog(
                    string.Format(AppResources.IncidentNoAccessDialog, args.IncidentId), AppResources.NonErrorPopupTitle
                );
            }
            Reset();
            // Navigation back happens only when an incident page is current. On any other page,
            // the state is cleared and nothing more happens.
            if (SelectedIncidentPages.Contains(navigationService.CurrentPage)) {
                await navigationService.GoBackUntil(NavigationTarget.MainPage);
            }
        }
    }
}
