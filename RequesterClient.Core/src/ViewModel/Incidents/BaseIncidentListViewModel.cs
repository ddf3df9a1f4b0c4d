/*
 * Base for screens that show incidents grouped by date and keep that list in step with incident
 * changes. Subclasses decide which incidents to fetch and which to display. DoRefresh fetches them
 * and replaces the whole grouped list. Messenger messages and data manager events reposition a
 * single incident, append a newly created one, or replace the list with the incidents that remain
 * after a removal. Each list item uses the account model to decide whether its status submenu has
 * transitions, so AccountModel is loaded in Initialize and replaced when the account manager
 * reports an update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using Plugin.Connectivity.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Messages;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.User;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using Refit;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    public abstract class BaseIncidentListViewModel : BaseListViewModel
    {
        private readonly IIncidentManager selectedIncidentManager;
        private ObservableCollection<DateGroup<IncidentListViewItem>> filteredIncidentGroups;
        private IncidentListViewItem selectedIncident;
        private AccountModel accountModel;

        /// <summary>
        /// Passed into the page parameter when an item is tapped. The submenu's accept path passes
        /// false instead.
        /// </summary>
        protected abstract bool ForceShowBackButtonWhenOpeningIncident { get; }

        /// <summary>
        /// Filter applied both to full reloads and to single-item updates, so an incident that
        /// fails it is not inserted or repositioned by this class.
        /// </summary>
        protected abstract bool ShouldDisplayIncident(Model.Incident.Incident incident);
        protected abstract Task<IList<Model.Incident.Incident>> RequestIncidents();

        protected IApiService ApiService { get; }
        protected IAccountManager AccountManager { get; }
        protected IRealmManager RealmManager { get; }
        
        protected AccountModel AccountModel
        {
            get => accountModel;
            // Every assignment raises CanExecuteChanged on CreateIncidentCommand. That means the
            // command has to be assigned before Initialize sets the account model.
            private set
            {
                accountModel = value;
                CreateIncidentCommand.RaiseCanExecuteChanged();
            }
        }

        public SafeCommandAsync CreateIncidentCommand { get; protected set; }


        protected BaseIncidentListViewModel(IDataManager manager, INavigationServiceAsync navigationService, Logger.ILogger logger, IDialogService dialogService, INotificationManager notificationManager, IConnectivity connectivity, IDeviceManager deviceManager, IAccountManager accountManager, IApiService apiService, IRealmManager realmManager, IMessenger messenger, IIncidentManager selectedIncidentManager) : base(manager, navigationService, logger, dialogService, notificationManager, connectivity, deviceManager, messenger)
        {
            this.selectedIncidentManager = selectedIncidentManager;

            // Subscriptions are made here. Cleanup detaches the two manager events and the
            // IncidentCreatedMessage registration.
            MessengerInstance.Register<UpdatedIncidentLastMessage>(this, OnUpdateIncidentMessage);
            MessengerInstance.Register<IncidentCreatedMessage>(this, OnIncidentCreatedMessage);

            AccountManager = accountManager;
            ApiService = apiService;
            RealmManager = realmManager;

            Manager.IncidentUpdated += OnIncidentUpdated;
            Manager.IncidentRemoved += OnIncidentRemoved;

            this.RegisterEvent<AccountModel>(nameof(AccountManager.AccountModelUpdated), AccountManager, OnAccountUpdated);
        }

        public virtual ObservableCollection<DateGroup<IncidentListViewItem>> FilteredIncidentGroups
        {
            get => filteredIncidentGroups;
            set => Set(ref filteredIncidentGroups, value);
        }

        public virtual IncidentListViewItem SelectedIncident
        {
            get => selectedIncident;
            set
            {
                // Set returns false when the value is unchanged, so assigning the same item again
                // does not rerun its selection command. Clearing to null skips the command as
                // well.
                if (!Set(ref selectedIncident, value) || selectedIncident == null)
                {
                    return;
                }

                selectedIncident.OnSelectedCommand.Execute(value.Model);
            }
        }

        /// <summary>
        /// Becomes true after the first RequestIncidents call in DoRefresh returns, even when the
        /// result is null.
        /// </summary>
        protected bool IncidentsAreLoadedOnce { get; private set; }
           
        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            AccountModel = await AccountManager.GetCachedAccountModel();
        }

        public override void Cleanup()
        {
            base.Cleanup();
            
            Manager.IncidentUpdated -= OnIncidentUpdated;
            Manager.IncidentRemoved -= OnIncidentRemoved;
            MessengerInstance.Unregister<IncidentCreatedMessage>(this);
        }

        internal override async Task DoRefresh()
        {
            var incidents = await RequestIncidents();

            IncidentsAreLoadedOnce = true;
            UpdateIncidents(incidents, false);
        }

        internal void UpdateSelectedIncident(Model.Incident.Incident incident)
        {
            // Returns early when the current item already wraps this same incident object, or when
            // no list has been built yet.
            if (selectedIncident != null && selectedIncident.Model == incident || filteredIncidentGroups == null)
            {
                return;
            }

            // Writes the backing field instead of the property, so the item's OnSelectedCommand
            // does not run and only the change notification is raised. An incident that is not in
            // the list clears the selection.
            selectedIncident = incident != null
                ? filteredIncidentGroups.SelectMany(g => g).FirstOrDefault(i => i.Model.Id == incident.Id)
                : null;

            RaisePropertyChanged(nameof(SelectedIncident));
        }
        
        protected virtual void OnUpdateIncidentMessage(UpdatedIncidentLastMessage lastMessage)
        {
            // Only incidents already in the displayed list are updated. A message for any other
            // incident is ignored.
            var incident = FilteredIncidentGroups?.SelectMany(g => g).FirstOrDefault(i => i.Model.Id == lastMessage.MessageModel.IncidentId)?.Model;

            if (incident == null)
            {
                return;
            }

            // Skips a message that is already the incident's last message, so delivering it again
            // does not reorder the list.
            if (incident.LastMessage != null && incident.LastMessage.Id == lastMessage.MessageModel.Id)
            {
                return;
            }

            incident.LastMessage = lastMessage.MessageModel;
            // LastUpdated only moves forward. With LastUpdated at 10:05 and a message created at
            // 10:00, 10:05 is kept.
            incident.LastUpdated = incident.LastUpdated > lastMessage.MessageModel.CreateDateTime
                ? incident.LastUpdated
                : lastMessage.MessageModel.CreateDateTime;

            UpdateIncidentPosition(incident);
        }

        protected virtual void OnIncidentCreatedMessage(IncidentCreatedMessage message)
        {
            // Created incidents take the append path, so existing items stay in place and only the
            // new one is positioned.
            UpdateIncidents(new List<Model.Incident.Incident> { message.Incident }, true);
        }

        protected void UpdateIncidentPosition(Model.Incident.Incident incident)
        {
            if (!ShouldDisplayIncident(incident))
            {
                return;
            }

            // The group collection is changed inside the main-thread callback. The null check sits
            // inside the callback so it sees the list as it is when the callback runs.
            DeviceManager.InvokeOnMainThread(() =>
            {
                if (FilteredIncidentGroups == null)
                {
                    return;
                }

                // A fresh item is built each time. Its submenu flag is true only if the account
                // has at least one possible status transition for this incident.
                FilteredIncidentGroups.UpdateIncidentGroupPosition(new IncidentListViewItem(incident, HandleIncidentSelect, HandleIncidentSubMenu, incident.GetPossibleIncidentStatusTransitions(AccountModel).Any()));
            });
        }

        protected async void UpdateIncidents(IList<Model.Incident.Incident> incidents, bool appendInsteadOfReplace)
        {
            // Null input only raises the change notification again and leaves the current list as
            // it is.
            if (incidents == null)
            {
                RaisePropertyChanged(nameof(FilteredIncidentGroups));
                return;
            }

            var incidentListItems = incidents
                .Where(ShouldDisplayIncident)
                .Select(incident => new IncidentListViewItem(incident, HandleIncidentSelect, HandleIncidentSubMenu, incident.GetPossibleIncidentStatusTransitions(AccountModel).Any()))
                .ToList();

            // The append path places only the first item that passed ShouldDisplayIncident and
            // returns without touching the selection.
            if (appendInsteadOfReplace)
            {
                // Doing update partially to keep menu item animation
                DeviceManager.InvokeOnMainThread(() =>
                {
                    if (FilteredIncidentGroups == null)
                    {
                        return;
                    }

                    FilteredIncidentGroups.UpdateIncidentGroupPosition(incidentListItems.FirstOrDefault());
                });

                return;
            }

            // Notify view that selection should be removed
            SelectedIncident = null;

            // Update actual view models
            FilteredIncidentGroups = incidentListItems.GroupByDate();

            // If a incident is selected already (e.g. first app launch or changing the portal), we need to restore this selection
            var selectedViewItem = selectedIncidentManager.SelectedIncident != null && DeviceManager.IsDesktop
                ? incidentListItems.FirstOrDefault(i => i.Model.Id == selectedIncidentManager.SelectedIncident.Id)
                : null;

            // Selection is restored only on desktop, and only if the incident manager holds a
            // selection that is among the new items. Otherwise the list stays unselected after the
            // reload.
            if (selectedViewItem == null)
            {
                return;
            }

            try
            {
                // A failure while selecting in the incident manager is only logged. The list
                // selection below is still applied.
                await selectedIncidentManager.SelectIncident(selectedViewItem.Model);
                Logger.Verbose($"Restored list selection for #{selectedViewItem.Model.Id}");
            }
            catch (Exception e)
            {
                Logger.Error("Failed to update selected incident", e);
            }

            // Waits 100 ms before touching the list selection again.
            await Task.Delay(100);

            // iOS does not show pre-selected cells with a transition until the Value has changed
            SelectedIncident = null;
            // Goes through the setter, so Set reports a change and the item's OnSelectedCommand
            // runs with its incident.
            SelectedIncident = selectedViewItem;
        }

        protected virtual async Task HandleIncidentSelect(Model.Incident.Incident incident)
        {
            await NavigationService.NavigateTo(NavigationTarget.IncidentPage, new IncidentPageParameter(incident, ForceShowBackButtonWhenOpeningIncident));
        }

        private async Task HandleIncidentSubMenu(Model.Incident.Incident incident)
        {
            try
            {
                // The helper returns the transition the user chose. Only Accept opens the incident
                // page, and it does so without forcing the back button.
                var transition = await incident.ChangeIncidentStateToUserSelectedState(AccountModel, DialogService, ApiService, Manager);
                if (transition == IncidentTransition.Accept)
                {
                    await NavigationService.NavigateTo(NavigationTarget.IncidentPage, new IncidentPageParameter(incident, false));
                }
            }
            catch (ApiException)
            {
                // When the status change fails with an API error, the incident is reloaded by id.
                // A second API error during that reload is only logged.
                Logger.Verbose($"Unable to update status of incident with id {incident.Id}. Refreshing from backend");

                try
                {
                    await Manager.UpdateIncident(incident.Id);
                }
                catch (ApiException apiException)
                {
                    Logger.Error("UpdateIncidentStatus", apiException);
                }
            }
            catch (Exception exception)
            {
                // Any other exception goes to the base class handler, tagged with this method's
                // name.
                HandleApiException(exception, nameof(HandleIncidentSubMenu));
            }
        }

        private void OnIncidentUpdated(object sender, UpdateIncidentEventArgs args)
        {
            if (args?.Incident == null)
            {
                return;
            }

            UpdateIncidentPosition(args.Incident);
        }

        private void OnIncidentRemoved(object sender, RemoveIncidentEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            // A removal replaces the whole list with the remaining incidents. This clears the
            // selection and may restore it on desktop.
            UpdateIncidents(args.RemainingIncidents, false);
        }

        private void OnAccountUpdated(object sender, AccountModel updatedAccountModel)
        {
            // Goes through the AccountModel setter so the create command's can-execute state is
            // refreshed. Items already built keep their submenu flag until they are rebuilt.
            AccountModel = updatedAccountModel;
        }
    }
}
