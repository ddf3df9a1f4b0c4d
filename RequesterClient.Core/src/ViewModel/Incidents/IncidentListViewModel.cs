/*
 * Drives the main incident list screen by layering a title search and a status filter over the
 * incidents shown by the base list view model. It persists the filter in settings under
 * "IncidentListFilter" and chooses the message shown when the list is empty. Initialize restores
 * the filter, fills the list from the cache, then refreshes. Search and filter changes only
 * re-read the cache and rerun ShouldDisplayIncident. On non-phone devices it follows selection
 * changes from the incident manager and detaches in Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Plugin.Settings.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using Remote.Sdk.Models;
using GalaSoft.MvvmLight.Messaging;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using Incident = SelmeVex.TeleService.RequesterClient.Core.Model.Incident.Incident;
using Contact = SelmeVex.TeleService.RequesterClient.Core.Model.Contacts.Contact;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    public class IncidentListViewModel : BaseIncidentListViewModel
    {
        private readonly IFeatureConfigService featureConfigService;
        /// <summary>
        /// Separate from the selectedIncidentManager passed to the base; only this instance's
        /// SelectedIncidentChanged event is observed here.
        /// </summary>
        private readonly IIncidentManager incidentManager;
        private readonly IAppInfo appInfo;
        private readonly ISettings settings;

        private string emptyIncidentsMessage;
        /// <summary>
        /// Pattern built by SearchCommand from the typed words; null when the search text is blank,
        /// which turns title matching off.
        /// </summary>
        private string searchRegex;
        private bool isSearchVisible;
        /// <summary>
        /// Restored in Initialize and replaced in ToggleFilter; null or empty means every status
        /// passes.
        /// </summary>
        private IncidentListFilter currentFilter;

        public override ObservableCollection<DateGroup<IncidentListViewItem>> FilteredIncidentGroups
        {
            get
            {
                // The message is recomputed only when the list is null or empty, as a side effect
                // of this getter. Before the first load it shows loading text; afterwards it shows
                // a no-results text while a search is active, otherwise the plain empty text.
                if (base.FilteredIncidentGroups == null || !base.FilteredIncidentGroups.Any())
                {
                    EmptyIncidentsMessage = IncidentsAreLoadedOnce
                                                ? (string.IsNullOrWhiteSpace(searchRegex)
                                                       ? AppResources.EmptyIncidentMessage
                                                       : AppResources.SearchIncidentsNoResults)
                                                : AppResources.LoadingText;
                }
                
                return base.FilteredIncidentGroups;
            }
        }
        
        public string EmptyIncidentsMessage
        {
            get => emptyIncidentsMessage;
            set => Set(ref emptyIncidentsMessage, value);
        }

        public bool IsSearchVisible
        {
            get => isSearchVisible;
            set
            {
                // Title depends on IsSearchVisible, so it is notified only when the value actually
                // changed.
                if (Set(ref isSearchVisible, value))
                {
                    RaisePropertyChanged(nameof(Title));
                }
            }
        }
        
        public bool IsFilterActive => currentFilter != null && !currentFilter.IsEmpty;

        public SafeCommandAsync<string> SearchCommand { get; }
        public SafeCommand<bool> ToggleSearchVisibleCommand { get; }
        public SafeCommandAsync ToggleFilterVisibleCommand { get; }
        
        public string Title => IsSearchVisible ? AppResources.TitleIncidentSearch : appInfo.AppName;
        
        protected override NavigationTarget NavigationTarget => NavigationTarget.MainPageIncidentsPage;
        protected override bool ForceShowBackButtonWhenOpeningIncident => false;

        public IncidentListViewModel(IDataManager manager,
                                     INavigationServiceAsync navigationService,
                                     ILogger logger,
                                     IDialogService dialogService,
                                     IAccountManager accountManager,
                                     IApiService apiService,
                                     INotificationManager notificationManager,
                                     IConnectivity connectivity,
                                     IDeviceManager deviceManager,
                                     IFeatureConfigService featureConfigService,
                                     IRealmManager realmManager,
                                     IMessenger messenger,
                                     IIncidentManager incidentManager,
                                     IIncidentManager selectedIncidentManager,
                                     IAppInfo appInfo,
                                     ISettings settings)
            : base(manager,
                   navigationService,
                   logger,
                   dialogService,
                   notificationManager,
                   connectivity,
                   deviceManager,
                   accountManager,
                   apiService,
                   realmManager,
                   messenger,
                   selectedIncidentManager)
        {
            this.featureConfigService = featureConfigService;
            this.incidentManager = incidentManager;
            this.appInfo = appInfo;
            this.settings = settings;
            
            // With the feature toggle on and a known account id, the creation page gets a contact
            // built from the user's id and a copy of their realm ids; otherwise it opens with no
            // parameter. The command can run only when connected and the account has at least one
            // realm.
            CreateIncidentCommand = new SafeCommandAsync(async () =>
            {
                if (this.featureConfigService.FeatureConfig.IsFeatureEnabled(ToggleableFeature.CreateOpenIncidentAssignedToSelf)
                    && AccountModel.Id != Guid.Empty)
                {
                    var contact = new Contact(
                        new UserProfile
                        {
                            Id = AccountModel.Id, 
                            RealmIds = new List<Guid>(AccountModel.RealmIds),
                        });
                    await NavigationService.NavigateTo(NavigationTarget.IncidentCreationPage, contact);
                }
                else
                {
                    await NavigationService.NavigateTo(NavigationTarget.IncidentCreationPage);
                }
            }, () => Connectivity.IsConnected
                     && AccountModel != null
                     && AccountModel.RealmIds.Any());

            // Only non-phone devices mirror the incident manager's selection in the list.
            if (!DeviceManager.IsPhone)
            {
                this.incidentManager.SelectedIncidentChanged += SelectedIncidentChanged;
            }

            SearchCommand = new SafeCommandAsync<string>(async searchValue =>
            {
                // Words are split on single spaces and regex-escaped so typed characters such as
                // dots match literally.
                var searchWords = searchValue
                               ?.Split(new[]
                               {
                                   ' '
                               })
                                .Select(Regex.Escape)
                                .ToList();

                // For "pump leak" the pattern is ^.*pump.+leak.*$, so the words must appear in
                // that order with at least one character between them. searchWords is null only
                // for a null value, which the blank check catches before Aggregate runs.
                searchRegex = !string.IsNullOrWhiteSpace(searchValue)
                                  ? "^.*" + searchWords.Aggregate((w1, w2) => w1 + ".+" + w2) + ".*$"
                                  : null;
                await UpdateIncidentsFromCache();
            });

            ToggleSearchVisibleCommand = new SafeCommand<bool>(isVisible => { IsSearchVisible = isVisible; });

            ToggleFilterVisibleCommand = new SafeCommandAsync(ToggleFilter);
        }

        public override async Task Initialize(object parameter = null)
        {
            await base.Initialize(parameter);
            // Loading covers both the cache read and the refresh. The filter is loaded first
            // because ShouldDisplayIncident reads it while the cached list is built.
            IsLoading = true;

            currentFilter = IncidentListFilter.Deserialize(settings.GetValueOrDefault("IncidentListFilter",
                                                                                      string.Empty));
            RaisePropertyChanged(nameof(IsFilterActive));
            await InitializeFromCache();

            await Refresh();
            IsLoading = false;

            // Calling the handler directly brings the create command's can-execute state in line
            // with the current connection.
            ConnectivityChanged(this, null);
        }
        
        /// <summary>
        /// Reads the cache only when no groups exist yet, so a list that is already filled is left
        /// as it is.
        /// </summary>
        public async Task InitializeFromCache()
        {
            if (FilteredIncidentGroups == null)
            {
                await UpdateIncidentsFromCache();
            }
        }
        
        public override void Cleanup()
        {
            base.Cleanup();
            incidentManager.SelectedIncidentChanged -= SelectedIncidentChanged;
        }

        internal override void Reset()
        {
            base.Reset();
            // The search is cleared, but the status filter survives a reset because it lives in
            // settings.
            this.searchRegex = null;
            IsSearchVisible = false;
        }

        protected override bool ShouldDisplayIncident(Incident incident)
        {
            // An incident must pass both the search and the status filter. With a search active,
            // incidents without a display title are hidden.
            if (!string.IsNullOrWhiteSpace(searchRegex))
            {
                if (string.IsNullOrWhiteSpace(incident.DisplayTitle))
                {
                    return false;
                }

                // The regex is rebuilt for every incident; Singleline lets .* also cross line
                // breaks in a title.
                var regex = new Regex(searchRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!regex.IsMatch(incident.DisplayTitle))
                {
                    return false;
                }
            }

            return currentFilter == null
                || currentFilter.IsEmpty
                || currentFilter.SelectedStatuses.Contains(incident.Status);
        }

        protected override Task<IList<Incident>> RequestIncidents()
        {
            // Fetches every incident, wrapped by RegisterTask and tied to the back-navigation
            // cancellation token.
            return RegisterTask(Manager.RequestAllIncidents(BackNavigationCancellationToken));
        }

        protected override void ConnectivityChanged(object sender, ConnectivityChangedEventArgs connectivityChangedEventArgs)
        {
            base.ConnectivityChanged(sender, connectivityChangedEventArgs);
            // Connectivity is part of the create command's condition, so its can-execute state
            // must be re-evaluated.
            CreateIncidentCommand.RaiseCanExecuteChanged();
        }

        protected override async Task HandleIncidentSelect(Incident incident)
        {
            await base.HandleIncidentSelect(incident);
            // On non-phone devices, selecting an incident closes the search bar only when no
            // search text is active, so a running search stays visible.
            if (!DeviceManager.IsPhone && string.IsNullOrWhiteSpace(searchRegex))
            {
                IsSearchVisible = false;
            }
        }
        
        private async Task ToggleFilter()
        {
            var result = await DialogService.ShowIncidentFilterDialog(currentFilter);
            // Equal filters (same reference, or an overridden ==) skip saving and reloading.
            if (currentFilter == result)
            {
                return;
            }
            
            currentFilter = result;
            // Saved under the same key that Initialize reads, so the choice survives a restart.
            settings.AddOrUpdateValue("IncidentListFilter",
                                      IncidentListFilter.Serialize(currentFilter));
            
            RaisePropertyChanged(nameof(IsFilterActive));
            // The list is rebuilt from the cache; no new request is made for a filter change.
            await UpdateIncidentsFromCache();
        }

        private void SelectedIncidentChanged(object sender, EventArgs e)
        {
            // Forwards the newly selected incident to the base list so its selection follows.
            UpdateSelectedIncident(incidentManager.SelectedIncident);
        }

        private async Task UpdateIncidentsFromCache()
        {
            // Search and filter changes come through here rather than through RequestIncidents.
            var incidents = await Manager.GetCachedIncidents();
            UpdateIncidents(incidents, false);
        }
    }
}
