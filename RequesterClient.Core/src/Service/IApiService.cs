/*
 * Declares the client calls to the server for profiles, contacts, incidents and their messages,
 * files, realms and tenant settings, account registration and push device registration, grouped by
 * area in the comments. It extends IService, so every implementation also provides Reset. Most
 * calls take a CancellationToken, some giving it a default, while a few, such as
 * GetMinimumAppVersionAsync, GetTenantConfiguration and SetLastReadMessage, take none.
 */
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using Remote.Sdk.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TeleService.Shared.ApiModel;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    public interface IApiService : IService
    {

        /// <summary>
        /// Batch lookup: one call for a set of ids, returning full profiles as a list rather than
        /// keyed by id.
        /// </summary>
        Task<List<UserProfile>> GetProfilesByIds(IEnumerable<Guid> ids, CancellationToken cancellationToken);
        Task<UserProfile> GetProfile(CancellationToken cancellationToken);
        Task<UserProfile> GetProfileById(Guid id, CancellationToken cancellationToken);
        Task<List<UserProfileShort>> GetShortProfilesByIds(IEnumerable<Guid> ids, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike the profile lookups, statuses come back in a dictionary keyed by account id.
        /// </summary>
        Task<Dictionary<Guid, UserStatus>> GetUserStatuses(IEnumerable<Guid> ids, CancellationToken cancellationToken);
        /// <summary>
        /// page and pageCount select the window and the result is a PagedModel; the token comes
        /// before realmId because realmId is optional and must be last.
        /// </summary>
        Task<PagedModel<UserProfile>> SearchProfiles(string query, int page, int pageCount, CancellationToken cancellationToken, Guid? realmId = null);
        /// <summary>
        /// Changes are sent as a sequence of PatchParams rather than a whole profile.
        /// </summary>
        Task UpdateUser(Guid id, IEnumerable<PatchParams> patchInfo, CancellationToken cancellationToken);
        Task UpdateStatusMessage(string statusMessage, CancellationToken cancellationToken);

        // -> ContactsApi
        Task<List<Contact>> GetContacts(CancellationToken cancellationToken);
        /// <summary>
        /// realmId is nullable, so a contact can be added without naming a realm.
        /// </summary>
        Task<Contact> AddContact(Guid accountId, Guid? realmId, CancellationToken cancellationToken);
        Task DeleteContactByIdAsync(Guid contactId, CancellationToken cancellationToken);
        // favourites
        Task ChangeFavouriteAsync(Guid contactId, bool isFavourite, CancellationToken cancellationToken);

        // -> Incidents API
        Task<List<Incident>> SearchIncidents(int? page, int? pageCount, IncidentFilter filter, CancellationToken cancellationToken);
        /// <summary>
        /// Incidents are keyed by long ids, whereas users and contacts use Guid.
        /// </summary>
        Task<Incident> GetIncident(long id, CancellationToken cancellationToken);

        /// <summary>
        /// Every paging argument here is optional, so a call with only incidentId binds to this
        /// overload; the overload below instead requires a string start id plus take and skip.
        /// </summary>
        Task<List<Message>> GetIncidentMessages(long incidentId, int? pageNumber = null, int? pageCount = null, string olderThanMessageId = "", CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Window of take messages older than startFromMessageId, where skip is the 1-based page;
        /// take 1, skip 1 from Id + 1 returns the message Id itself. Callers name the arguments.
        /// </summary>
        Task<List<Message>> GetIncidentMessages(long incidentId, string startFromMessageId, int take, int skip, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Sends one message built from IncidentMessageParameters and returns the resulting
        /// Message.
        /// </summary>
        Task<Message> SendIncidentMessage(long incidentId, IncidentMessageParameters message, CancellationToken cancellationToken);

        /// <summary>
        /// creator is required, while owner and realmId are nullable.
        /// </summary>
        Task<Incident> CreateIncident(Guid creator, Guid? owner, Guid? realmId, string title, CancellationToken cancellationToken);
        /// <summary>
        /// Accept, reopen and close give the token a default, archive does not; each returns the
        /// updated Incident.
        /// </summary>
        Task<Incident> AcceptIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken));
        Task<Incident> ReopenIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken));
        Task<Incident> ArchiveIncident(long incidentId, CancellationToken cancellationToken);
        Task<Incident> CloseIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Names no account, unlike HandoverIncidentOwnership below, which takes newOwnerId.
        /// </summary>
        Task<Incident> TakeIncidentOwnership(long incidentId, CancellationToken cancellationToken);
        Task UpdateIncidentTitle(long incidentId, string incidentTitle, CancellationToken cancellationToken);
        Task UpdateIncidentDescription(long incidentId, string incidentDescription, CancellationToken cancellationToken);
        /// <summary>
        /// Participants are added and removed by account Guid within the incident's long id.
        /// </summary>
        Task AddParticipant(long incidentId, Guid participantId, CancellationToken cancellationToken);
        Task RemoveParticipant(long incidentId, Guid participantId, CancellationToken cancellationToken);
        Task LeaveIncident(long incidentId, CancellationToken cancellationToken);
        Task HandoverIncidentOwnership(long incidentId, Guid newOwnerId, CancellationToken cancellationToken);

        // -> files API
        Task DeleteFileAsync(Guid fileId, CancellationToken cancellationToken);
        /// <summary>
        /// bytesSent is an Action&lt;long&gt; the implementation can call while sending; the result
        /// is the uploaded file's metadata.
        /// </summary>
        Task<FileMetadata> UploadFileAsync(File file, Action<long> bytesSent, CancellationToken cancellationToken);
        /// <summary>
        /// Takes a local file path instead of a File and returns the updated UserProfile.
        /// </summary>
        Task<UserProfile> UploadProfileImageAsync(string filePath, Action<long> bytesSent, CancellationToken cancellationToken);
        /// <summary>
        /// Mirrors the upload with a bytesReceived Action&lt;long&gt; and returns a
        /// FileContentResult.
        /// </summary>
        Task<FileContentResult> DownloadFileAsync(Guid fileId, Action<long> bytesReceived, CancellationToken cancellationToken);

        // -> settings API
        Task<string> GetMinimumAppVersionAsync();
        /// <summary>
        /// Paged like SearchProfiles, whereas GetRealmsByAppId returns a plain list for one app id.
        /// </summary>
        Task<PagedModel<RealmData>> GetRealms(int page, int pageCount, CancellationToken cancellationToken);
        Task<List<RealmData>> GetRealmsByAppId(string appId, CancellationToken cancellationToken);
        Task<TenantConfigurationViewModel> GetTenantConfiguration();
        Task SetLastReadMessage(long incidentId, long messageId);

        /// <summary>
        /// Takes account name and password directly and returns tenant infos together with a token
        /// in one TenantInfosAndToken.
        /// </summary>
        Task<TenantInfosAndToken> GetAccountTenantsInfo(string accountName, string password, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Two registration paths: one with account name and password, one by invite that takes
        /// only the user parameters.
        /// </summary>
        Task<User> RegisterUser(string accountName, string password, CreateUserParameters userParameters, CancellationToken cancellationToken);
        Task<User> RegisterUserByInvite(CreateUserParameters userParameters, CancellationToken cancellationToken);
        Task<UserTokenInfo> GetUserInfo(CancellationToken cancellationToken);
        Task<bool> HasAvailableTechnicianSlot(CancellationToken cancellationToken);

        /// <summary>
        /// Returns a registration id as a string; UnregisterDeviceForNotifications takes such an id
        /// together with an appId.
        /// </summary>
        Task<string> RegisterDeviceForNotifications(DeviceRegistrationModel deviceModel, CancellationToken cancellationToken);
        Task UnregisterDeviceForNotifications(string deviceRegistrationId, string appId, CancellationToken cancellationToken);
    }
}
