/*
 * Gives one entry point for contact, incident and participant-profile data by combining a local
 * repository cache with remote calls through the API service. Two BaseListManager instances, one
 * for contacts keyed by Guid and one for incidents keyed by long, receive the private
 * Operate...Request methods as fetch callbacks, so the RequestAll... methods route back into this
 * class for the network work. Incidents read from the cache get the newest stored message for
 * their Id attached. Incident changes are announced through the IncidentUpdated and
 * IncidentRemoved events. Remote notifications subscribed in the constructor flow through
 * HandleNotification into UpdateIncident(long), which reloads, recaches and republishes the
 * incident.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Refit;
using SelmeVex.TeleService.RequesterClient.Core.Common.Exception;
using SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Core.Model.Realm;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Repository;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Remote.Sdk.Models;
using Incident = Remote.Sdk.Models.Incident;
using Contact = SelmeVex.TeleService.RequesterClient.Core.Model.Contacts.Contact;
using IncidentType = SelmeVex.TeleService.RequesterClient.Core.Model.Incident.Incident;
using TeleService.Shared.Types;
using EventArgs = System.EventArgs;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Its public members hand storage to the repository or one of the two list managers, and
    /// network work to apiService.
    /// </summary>
    public sealed class DataManager : IDataManager
    {

        private readonly IApiService apiService;
        private readonly IAccountManager accountManager;
        private readonly ILogger logger;
        private readonly IRepository repository;
        private readonly IFeatureConfigService featureConfigService;
        private readonly INotificationManager notificationManager;
        private readonly IDialogService dialogService;
        private readonly IConnectivity connectivity;
        private readonly IRealmManager realmManager;
        private readonly IAppBadgeManager appBadgeManager;

        /// <summary>
        /// Contact list manager keyed by Guid; its remote fetch is OperateGetContactsListRequest.
        /// </summary>
        private readonly BaseListManager<Contact, Guid> contactsManager;
        /// <summary>
        /// Incident list manager keyed by long; its remote fetch is OperateGetIncidentsListRequest.
        /// </summary>
        private readonly BaseListManager<IncidentType, long> incidentsManager;
        public DataManager(
            ILogger logger,
            IApiService apiService,
            IAccountManager accountManager,
            IRepository repository,
            IFeatureConfigService featureConfigService,
            INotificationManager notificationManager,
            IDialogService dialogService,
            IConnectivity connectivity,
            IRealmManager realmManager,
            IAppBadgeManager appBadgeManager
            )
        {
            // The field keeps a logger tagged with the class name, while the list managers below
            // receive the untagged logger that was passed in.
            this.logger = logger.Tag(nameof(DataManager));
            this.apiService = apiService;
            this.accountManager = accountManager;
            this.repository = repository;
            this.featureConfigService = featureConfigService;
            this.notificationManager = notificationManager;
            this.dialogService = dialogService;
            this.connectivity = connectivity;
            this.realmManager = realmManager;
            this.appBadgeManager = appBadgeManager;

            // The method group is passed as the fetch callback, so
            // contactsManager.RequestDataFromService ends up calling back into this class.
            contactsManager = new BaseListManager<Contact, Guid>(
                logger,
                repository,
                OperateGetContactsListRequest
            );

            incidentsManager = new BaseListManager<IncidentType, long>(
                logger,
                repository,
                OperateGetIncidentsListRequest
            );

            // Each notification raised after construction runs through
            // OnRemoteNotificationReceived and then HandleNotification.
            this.notificationManager.NotificationReceived += OnRemoteNotificationReceived;
        }

        /// <summary>
        ///     Get all Contacts from DB
        ///     If DB is empty, it returns an empty list.
        /// </summary>
        /// <returns>A list of contacts</returns>
        public async Task<IList<Contact>> GetCachedContacts()
        {
            return await contactsManager.GetCachedList();
        }

        /// <summary>
        ///     Get all incidents from DB
        ///     If DB is empty, it returns an empty list.
        /// </summary>
        /// <returns>A list of incidents</returns>
        public async Task<IList<IncidentType>> GetCachedIncidents()
        {
            var incidents = await incidentsManager.GetCachedList();
            // Incidents that still have no LastMessage get the newest stored message for their Id
            // attached before the list is returned.
            return await GetCachedLastMessageForIncidents(incidents);
        }

        public async Task<IncidentType> GetCachedIncident(long incidentId, CancellationToken token = default(CancellationToken))
        {
            // Reads the whole cached incident list and scans it, returning null when no cached
            // incident has the requested Id.
            var incidents = await incidentsManager.GetCachedList();
            return incidents.FirstOrDefault(i => i.Id == incidentId);
        }

        public event EventHandler<RemoveIncidentEventArgs> IncidentRemoved;

        public event EventHandler<UpdateIncidentEventArgs> IncidentUpdated;

        public async Task CacheContact(Contact contact)
        {
            // A null contact is a silent no-op.
            if (contact == null)
            {
                return;
            }

            // Cache failures are logged and swallowed, so a failed write does not propagate to the
            // caller.
            try
            {
                await contactsManager.CacheInDatabase(contact);
            }
            catch (Exception e)
            {
                logger.Error($"Unable to cache contact: {contact.Id}", e);
            }
        }

        public async Task<IList<Contact>> RequestAllContacts(CancellationToken token = default(CancellationToken))
        {
            return await contactsManager.RequestDataFromService(token);
        }

        public async Task<IList<IncidentType>> RequestAllIncidents(CancellationToken token = default(CancellationToken))
        {
            // incidentsManager calls OperateGetIncidentsListRequest to perform the actual remote
            // search.
            var incidents = await incidentsManager.RequestDataFromService(token);

            // When multi-brand is on, each incident with a RealmId gets its realm's Brand. The
            // lookups are awaited one after another, and a realm that is not found leaves Brand
            // null.
            if (featureConfigService.FeatureConfig.IsMultiBrandEnabled)
            {
                foreach (var incident in incidents)
                {
                    if (incident.RealmId.HasValue)
                    {
                        var realm = await realmManager.GetRealmById(incident.RealmId.Value, token);
                        incident.Brand = realm?.Brand;
                    }
                }

                await incidentsManager.CacheInDatabase((IEnumerable<IncidentType>)null);
            }

            // The badge count is refreshed after the fetch whether or not multi-brand is enabled.
            await appBadgeManager.RefreshIncidentBadgeCount();

            return incidents;
        }

        /// <summary>
        /// Clears both list managers and the app badge. Profiles stored in the repository are not
        /// touched here.
        /// </summary>
        public void ResetData()
        {
            contactsManager.ResetData();
            incidentsManager.ResetData();
            appBadgeManager.ClearBadge();
        }

        public async Task<IList<IncidentType>> GetCachedContactIncidents(Guid contactId)
        {
            var myId = await accountManager.GetUserId();
            var myIdString = myId.ToString();
            var contactIdString = contactId.ToString();
            // Matches by substring search on the blobbed participant string. For example, a blob
            // holding both the user's and the contact's Guid strings matches, while one holding
            // only the contact's Guid does not.
            var incidents = await incidentsManager.GetFilteredList(
                x => x.ParticipantIdsBlobbed.Contains(myIdString) && x.ParticipantIdsBlobbed.Contains(contactIdString)
            );

            return await GetCachedLastMessageForIncidents(incidents);
        }

        public async Task<IList<IncidentType>> RequestContactIncidents(Guid contactId, CancellationToken token = default(CancellationToken))
        {
            // Single-contact wrapper. It returns null if the remote search fails, because
            // RequestParticipantsIncidents swallows exceptions.
            return await RequestParticipantsIncidents(new[] { contactId }, token);
        }

        public async Task<IncidentType> CreateIncident(Guid? owner, Guid? realmId, string title,
            CancellationToken token = default(CancellationToken))
        {
            // The current user Id is sent with the create request and also used to build the local
            // IncidentType from the SDK result.
            var currentUserId = await accountManager.GetUserId();
            var createIncident = await apiService.CreateIncident(currentUserId, owner, realmId, title, token);
            var castedIncident = new IncidentType(createIncident, currentUserId);

            if (featureConfigService.FeatureConfig.IsMultiBrandEnabled && realmId != null)
            {
                // This realm lookup uses CancellationToken.None rather than the caller's token.
                var realm = await realmManager.GetRealmById(realmId.Value, CancellationToken.None);
                castedIncident.Brand = realm?.Brand;
            }

            // The new incident is cached locally before it is returned.
            await incidentsManager.CacheInDatabase(castedIncident);
            return castedIncident;
        }

        public async Task DeleteContact(Contact contact, CancellationToken token = default(CancellationToken))
        {
            // Contacts that are null or have an empty Guid are ignored without any remote call.
            if (contact == null || contact.Id == Guid.Empty)
            {
                return;
            }

            // The remote delete runs first. If it throws, the local contact is left in place.
            await apiService.DeleteContactByIdAsync(contact.Id, token);
            await contactsManager.RemoveItem(contact);
        }

        public async Task ChangeContactFavourite(Contact contact, CancellationToken token = default(CancellationToken))
        {
            if (contact == null || contact.Id == Guid.Empty)
            {
                return;
            }

            // Sends the contact's current IsFavourite value, so callers set the flag on the object
            // first; that same object is then cached.
            await apiService.ChangeFavouriteAsync(contact.Id, contact.IsFavourite, token);
            await contactsManager.CacheInDatabase(contact);
        }

        /// <summary>
        /// Fetches profile information for participants.
        /// <para>
        /// Profiles will first be fetched from the local DB, then the result will be merged with the remote profiles.
        /// </para>
        /// </summary>
        /// <param name="profileIds">Profile IDs to load from the local and/or remote DB</param>
        /// <param name="forceUpdate">If set to true, all profiles will be requested remotely</param>
        /// <param name="cancellationToken">Cancellation token for the operation</param>
        /// <returns>Returns a task with result of List of ProfileModel</returns>
        public async Task<IList<ProfileModel>> GetParticipants(
            IReadOnlyCollection<Guid> profileIds,
            bool forceUpdate = false,
            CancellationToken cancellationToken = default)
        {
            // An empty Id collection returns a new empty list without touching the repository or
            // the network.
            if (!profileIds.Any())
            {
                return new List<ProfileModel>();
            }

            // Find data in local DB
            var cachedProfiles = await repository.GetAllDataAsync<ProfileModel>(
                model => profileIds.Contains(model.Id)
            ) ?? new List<ProfileModel>();

            // Answers from the cache when offline, or when not forced and the cached count equals
            // the requested count, for example 3 Ids and 3 cached profiles. In that case only
            // online statuses are refreshed.
            if (!connectivity.IsConnected
                || (!forceUpdate && cachedProfiles?.Count == profileIds.Count))
            {
                // Profiles found in local DB can sometimes be outdated, so check for online status updates
                await UpdateOnlineStatusForProfiles(cachedProfiles, cancellationToken);

                return cachedProfiles;
            }

            // Without forceUpdate, only the Ids missing from the cache are fetched; for example,
            // Ids {A,B,C} with A cached gives {B,C}. With forceUpdate, every Id is fetched again.
            var idsToRequest = !forceUpdate
                ? profileIds.Except(cachedProfiles.Select(p => p.Id))
                : profileIds;


            // network call to fetch these uncached models and update DB
            var newProfileModels = (await apiService.GetShortProfilesByIds(idsToRequest, cancellationToken))?.Select(p => new ProfileModel(p)).ToList() ??
                                   new List<ProfileModel>();

            // Statuses are refreshed only for the cached profiles, and only when not forced.
            // Freshly fetched profiles are not passed through UpdateOnlineStatusForProfiles.
            if (!forceUpdate)
            {
                await UpdateOnlineStatusForProfiles(cachedProfiles, cancellationToken);
            }

            // Newly fetched profiles are stored so that later calls can answer from the cache.
            await repository.InsertOrUpdateAllAsync(newProfileModels);

            // Union relies on ProfileModel equality, and the newly fetched profiles come first in
            // the result.
            return newProfileModels.Union(cachedProfiles).ToList();
        }

        /// <summary>
        /// Fetches profile information for a participant.
        /// <para>
        /// Profiles will first be fetched from the local DB, then the result will be merged with the remote profiles.
        /// <para>
        /// Profile will be queued for a remote load if not already found in local DB or forceUpdate is set to true.
        /// </para>
        /// </para>
        /// </summary>
        /// <param name="profileId">Profile ID to load</param>
        /// <param name="forceUpdate">If set to true, the profile will be requested remotely</param>
        /// <param name="cancellationToken">Cancellation token for the operation</param>
        /// <returns>Returns a task with result of ProfileModel</returns>
        public async Task<ProfileModel> GetParticipant(
            Guid profileId,
            bool forceUpdate,
            CancellationToken cancellationToken = default)
        {
            // Returns null when neither the cache nor the remote result contains a profile with
            // this Id.
            return (await GetParticipants(new[] { profileId }, forceUpdate, cancellationToken))
                .FirstOrDefault(p => p.Id == profileId);
        }

        public async Task<IncidentType> UpdateIncident(long incidentId)
        {
            try
            {
                // The cached copy is read before the remote load so the two can be compared.
                var previousIncident = await GetCachedIncident(incidentId);
                var incident = await LoadIncident(incidentId);

                //If both are equal, then i don't have to update both on the cache and in the view.
                var incidentsAreEqual = previousIncident != null && previousIncident.Equals(incident);
                // This is true only when creator, owner and the blobbed participant string all
                // match the cached copy. Its negation becomes forceUpdate for GetParticipants, so
                // profiles are re-fetched when any of these changed or no cached incident existed.
                var participantsAreUpdated = previousIncident != null &&
                                             previousIncident.Creator == incident.Creator &&
                                             previousIncident.Owner == incident.Owner &&
                                             previousIncident.ParticipantIdsBlobbed == incident.ParticipantIdsBlobbed;
                // Equal incidents skip the cache write and badge refresh but still raise
                // IncidentUpdated.
                return await UpdateIncident(incident, !incidentsAreEqual, !participantsAreUpdated);
            }
            catch (AccessForbiddenException)
            {
                // Forbidden or not-found responses remove the incident locally and raise
                // IncidentRemoved with didLeave false.
                await DoRemovedFromIncident(incidentId, false);
                return null;
            }
            catch (NotFoundException)
            {
                await DoRemovedFromIncident(incidentId, false);
                return null;
            }
            catch (NoInternetException)
            {
                // Without internet, the cached copy is returned, or null if there is none.
                return await GetCachedIncident(incidentId);
            }
            catch (System.Exception e)
            {
                logger.Error($"exception of type {e.GetType()}", e);

                // For any other error, the cached copy is returned if the device is offline.
                if (!connectivity.IsConnected)
                {
                    return await GetCachedIncident(incidentId);
                }

                // When online, the user is offered a retry. Each acceptance starts a new full
                // attempt through this method, and cancelling rethrows the original exception.
                var result = await dialogService.ShowTwoButtonDialog(
                    string.Format(AppResources.IncidentUpdateErrorMessage, incidentId),
                    AppResources.ErrorPopupTitle,
                    AppResources.Retry,
                    AppResources.GeneralCancel
                );

                if (result)
                {
                    return await UpdateIncident(incidentId);
                }

                throw;
            }
        }

        public async Task<IncidentType> UpdateIncident(IncidentType incident, bool incidentChanged,
            bool participantsUpdated)
        {
            // A null incident returns null without raising any event.
            if (incident == null)
            {
                return null;
            }

            // The cache write and badge refresh happen only when the caller reports a change.
            if (incidentChanged)
            {
                await CacheIncident(incident);
                await appBadgeManager.RefreshIncidentBadgeCount();
            }
            // participantsUpdated is forwarded as forceUpdate, so changed participant lists bypass
            // the profile cache.
            var participants = await GetParticipants(incident.ParticipantIds.ToList(), participantsUpdated);

            // Subscribers receive the incident together with its resolved participant profiles.
            IncidentUpdated?.Invoke(this, new UpdateIncidentEventArgs(incident, participants));
            return incident;
        }

        public async Task LeaveIncident(IncidentType incident, CancellationToken cancellationToken = default)
        {
            if (incident == null)
            {
                return;
            }

            // The remote leave happens first. If it fails, the incident stays cached and no event
            // fires.
            await apiService.LeaveIncident(incident.Id, cancellationToken);
            await DoRemovedFromIncident(incident.Id, true);
        }

        public async Task ArchiveIncident(IncidentType incident, CancellationToken cancellationToken = default)
        {
            if (incident == null)
            {
                return;
            }

            // Follows the same order as LeaveIncident and also reports didLeave true.
            await apiService.ArchiveIncident(incident.Id, cancellationToken);
            await DoRemovedFromIncident(incident.Id, true);
        }

        /// <summary>
        /// Adds online-status to profiles
        /// </summary>
        /// <param name="profiles">Profiles to modify</param>
        /// <param name="cancellationToken">Cancellation token for the operation</param>
        /// <returns>Task</returns>
        private async Task UpdateOnlineStatusForProfiles(ICollection<ProfileModel> profiles, CancellationToken cancellationToken)
        {
            // A null or empty collection needs no status request.
            if (profiles == null || !profiles.Any())
            {
                return;
            }

            // When offline, every profile is marked Offline without making a request.
            if (!connectivity.IsConnected)
            {
                foreach (var p in profiles)
                {
                    p.UserStatus = UserStatus.Offline;
                }

                return;
            }

            // Makes one batched status request for all profiles. Ids missing from the returned
            // dictionary are treated as Offline.
            var onlineStatuses = await apiService.GetUserStatuses(profiles.Select(x => x.Id), cancellationToken);
            foreach (var up in profiles)
            {
                if (!onlineStatuses.ContainsKey(up.Id))
                {
                    up.UserStatus = UserStatus.Offline;
                }
                else
                {
                    up.UserStatus = onlineStatuses[up.Id];
                }
            }
        }

        private async Task DoRemovedFromIncident(long incidentId, bool didLeave)
        {
            // The event carries the cached list as read after the removal, so subscribers get the
            // remaining incidents.
            await incidentsManager.RemoveItem(incidentId);
            IncidentRemoved?.Invoke(this, new RemoveIncidentEventArgs(incidentId,
                await incidentsManager.GetCachedList(), didLeave));
        }

        private async Task<IList<Contact>> OperateGetContactsListRequest(
            CancellationToken token = default(CancellationToken))
        {
            var requestContacts = await apiService.GetContacts(token);
            // Contact entries supply only user Ids; profile details come from a second request.
            var idsToRequest = requestContacts?.Select(x => x.ContactUserId).ToList();

            // A null or empty contact list returns an empty list without making the profile
            // request.
            if (idsToRequest == null || !idsToRequest.Any())
            {
                return new List<Contact>(0);
            }

            try
            {
                var profile = await apiService.GetShortProfilesByIds(idsToRequest, token);
                var contacts = profile.Select(x => new Contact(x)).ToList();
                foreach (var contact in contacts)
                {
                    // The favourite flag is copied from the contact entry with the matching user
                    // Id. A profile with no matching entry keeps its default.
                    var c = requestContacts.FirstOrDefault(ct => ct.ContactUserId == contact.Id);
                    if (c != null)
                    {
                        contact.IsFavourite = c.IsFavorite;
                    }
                }
                return contacts;
            }
            catch (ApiException apiEx)
            {
                // API failures are logged with the requested Ids and the status code, then
                // rethrown to the list manager.
                logger.Verbose("Unable to retrieve profile information of users with Ids: " +
                               string.Join(", ", idsToRequest) + " because of error code " + apiEx.StatusCode);
                throw;
            }
        }

        private async Task<IList<IncidentType>> OperateGetIncidentsListRequest(
            CancellationToken token = default(CancellationToken))
        {
            // Searches with no filter arguments, and converts the results relative to the current
            // user's Id.
            var allIncidentsFromService = await apiService.SearchIncidents(null, null, null, token);
            var incidentTypes = IncidentFactory.FromSdkList(await accountManager.GetUserId(), allIncidentsFromService);
            return incidentTypes.ToList();
        }

        private async Task<IList<IncidentType>> RequestParticipantsIncidents(IEnumerable<Guid> ids,
            CancellationToken token = default(CancellationToken))
        {
            try
            {
                var participantIds = ids.ToList();
                // Restricts the remote search to incidents involving the given participant Ids.
                var filter = new IncidentFilter()
                {
                    ParticipantIds = participantIds
                };
                var allIncidentsFromService = await apiService.SearchIncidents(null, null, filter, token);
                var castedAllincidents = IncidentFactory.FromSdkList(await accountManager.GetUserId(), allIncidentsFromService).ToList();
                // Results are cached before they are returned.
                await incidentsManager.CacheInDatabase(castedAllincidents);
                return castedAllincidents;
            }
            catch (Exception e)
            {
                // Any failure is logged and null is returned instead of throwing, so callers must
                // handle a null result.
                logger.Error("", e);
                return null;
            }
        }

        /// <summary>Gets the last cached message for incidents, if incidents don't have one attached yet.</summary>
        /// <remarks>
        /// Normal request for incidents, contact incidents, etc. don't request the last message anymore per request.<para/>
        /// Locally we request the last message per incident here, if the incident doesn't have one already.
        /// <para/>If an incident already has a last message it is returned as is and not overwritten with a cached message.
        /// </remarks>
        /// <param name="incidents">Incidents to find latest message for.</param>
            /// <returns>List of incidents with last messages.</returns>
        private async Task<IList<IncidentType>> GetCachedLastMessageForIncidents(IList<IncidentType> incidents)
        {
            // Grouping by IncidentId with MAX(CreateDateTime) yields one row per incident,
            // intended to be that incident's newest message.
            var incidentLastMessagesQuery = "SELECT *, MAX(CreateDateTime) FROM MessageModel\r\n                GROUP BY \"IncidentId\"";

            // Keys by IncidentId; the GROUP BY keeps the keys unique, so ToDictionary does not hit
            // duplicates.
            var incidentLastMessages = (await repository.QueryAsync<MessageModel, MessageModel>(incidentLastMessagesQuery))
                .ToDictionary(m => m.IncidentId, m => m);

            // Mutates the incidents in place and returns the same list instance.
            foreach (var incident in incidents)
            {
                if (incident.LastMessage == null && incidentLastMessages.ContainsKey(incident.Id))
                {
                    incident.LastMessage = incidentLastMessages[incident.Id];
                }
            }

            return incidents;
        }

        private async Task HandleNotification(Notification notification)
        {
            // Handles only remote incident notifications with a positive IncidentId; every other
            // notification is ignored.
            if (!(notification is RemoteNotification rNotification) ||
                !rNotification.IsIncidentNotification ||
                rNotification.IncidentId <= 0)
            {
                return;
            }

            try
            {
                // Errors from UpdateIncident, including the rethrow after a cancelled retry
                // dialog, are logged here rather than escaping.
                await UpdateIncident(notification.IncidentId);
            }
            catch (Exception e)
            {
                logger.Error($"Failed to pre-process notification {notification}", e);
            }
        }

        /// <summary>
        /// This is an async void event handler, so HandleNotification's own catch is what keeps
        /// update errors from escaping.
        /// </summary>
        private async void OnRemoteNotificationReceived(object sender, Notification e)
        {
            await HandleNotification(e);
        }

        private async Task CacheIncident(IncidentType incident)
        {
            if (incident == null)
            {
                return;
            }

            // The last message is stored separately in the repository, where
            // GetCachedLastMessageForIncidents later reads it.
            await incidentsManager.CacheInDatabase(incident);
            if (incident.LastMessage != null)
            {
                await repository.InsertOrUpdateAsync(incident.LastMessage);
            }
        }

        private async Task<IncidentType> LoadIncident(long incidentId,
            CancellationToken token = default(CancellationToken))
        {
            // Exceptions from this remote call propagate to UpdateIncident(long), whose catch
            // blocks decide the outcome.
            var sdkIncident = await apiService.GetIncident(incidentId, token);
            var myId = await accountManager.GetUserId();
            return new IncidentType(sdkIncident, myId);
        }
    }
}
