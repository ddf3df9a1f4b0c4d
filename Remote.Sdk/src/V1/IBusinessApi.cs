/*
 * Declares the calls a client makes to the remote business service as an interface that Refit
 * turns into an HTTP client. Each method maps to one HTTP verb and one path under /api/0.1,
 * covering incidents and their messages, files, profiles, contacts, realms, users, tenants,
 * licences and push-notification registration. Placeholders in braces are filled from the method
 * parameter with the same name, and parameters not named in the route become query string values.
 * [Body] parameters are serialized into the request body. Every method takes an optional
 * CancellationToken, which Refit passes through to the HTTP request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Refit;
using Remote.Sdk.Models;
using Remote.Sdk.Stream;
using TeleService.Shared.ApiModel;
using TeleService.Shared.Types;

namespace Remote.Sdk.V1
{
    /// <summary>
    /// There is no implementation here; a Refit-generated instance supplies it. Every route is
    /// relative, so the service's base address comes from the HttpClient behind that instance.
    /// </summary>
    public interface IBusinessApi
    {
        /// <summary>
        /// Because the return type is string, the response body comes back as a plain string and is
        /// not deserialized into a model.
        /// </summary>
        [Get("/api/0.1/configuration/minappversion")]
        Task<string> GetMinimumAppVersion(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The accept, close, archive and reopen calls are state transitions that send no body. The
        /// incident id goes into the route, and the Incident in the response is deserialized and
        /// returned.
        /// </summary>
        [Put("/api/0.1/incidents/{incidentId}/state/accept")]
        Task<Incident> AcceptIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken));

        [Put("/api/0.1/incidents/{incidentId}/state/close")]
        Task<Incident> CloseIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken));

        [Put("/api/0.1/incidents/{incidentId}/state/archive")]
        Task<Incident> ArchiveIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken));

        [Post("/api/0.1/incidents")]
        Task<Incident> CreateIncident([Body] CreateIncidentViewModel createIncidentViewModel,
            CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/incidents/{incidentId}")]
        Task<Incident> GetIncidentById(long incidentId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// page and pageCount are strings and do not appear in the route, so they are sent as query
        /// values, for example page=2&amp;pageCount=20. olderThanMessageId is also a query value
        /// and may be left null.
        /// </summary>
        [Get("/api/0.1/incidents/{incidentId}/messages/full")]
        Task<List<Message>> GetIncidentMessagesWithMetadata(long incidentId, string page, string pageCount,
            string olderThanMessageId = null, CancellationToken cancellationToken = default(CancellationToken));

        [Put("/api/0.1/incidents/{incidentId}/owner")]
        Task<Incident> OwnIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The message parameters default to null, so the method can be called without supplying a
        /// body object.
        /// </summary>
        [Post("/api/0.1/incidents/{incidentId}/messages")]
        Task<Message> PostIncidentMessage(long incidentId, [Body] IncidentMessageParameters incidentMessageParameters = null,
            CancellationToken cancellationToken = default(CancellationToken));

        [Put("/api/0.1/incidents/{incidentId}/state/reopen")]
        Task<Incident> ReopenIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// page and pageSize go on the query string while the filter travels in the POST body; all
        /// three parameters are optional.
        /// </summary>
        [Post("/api/0.1/incidents/my")]
        Task<PagedModel<Incident>> SearchIncidents(int? page = null, int? pageSize = null,
            [Body] IncidentFilter filter = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Both ids come from the route and nothing is returned, so a caller can only observe
        /// whether the request succeeded or failed.
        /// </summary>
        [Put("/api/0.1/incidents/{incidentId}/messages/{messageId}/read")]
        Task SetLastReadMessage(long incidentId, long messageId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The new owner is identified by a Guid formatted into the route, next to the numeric
        /// incident id.
        /// </summary>
        [Put("/api/0.1/incidents/{incidentId}/transferOwnership/{newOwnerId}")]
        Task<Incident> TransferOwnership(long incidentId, Guid newOwnerId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// BodySerializationMethod.Serialized makes Refit pass the string through the configured
        /// content serializer, so it is sent as a JSON string literal in quotes, not as raw text.
        /// UpdateTitle below uses the same setting.
        /// </summary>
        [Put("/api/0.1/incidents/{incidentId}/description")]
        Task UpdateDescription(long incidentId, [Body(BodySerializationMethod.Serialized)] string description,
            CancellationToken cancellationToken = default(CancellationToken));

        [Put("/api/0.1/incidents/{incidentId}/title")]
        Task UpdateTitle(long incidentId, [Body(BodySerializationMethod.Serialized)] string title,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The raw HttpContent is returned instead of a deserialized model; for GetFile, this lets
        /// the caller read the file's bytes or stream directly.
        /// </summary>
        [Delete("/api/0.1/files/{fileId}")]
        Task<HttpContent> DeleteFile(Guid fileId, CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/files/{fileId}")]
        Task<HttpContent> GetFile(Guid fileId, CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/files/{fileId}/metadata")]
        Task<FileMetadata> GetFileMetadata(Guid fileId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The request is sent as multipart/form-data with a fixed boundary string. AliasAs names
        /// the form part File, which differs from the parameter name file.
        /// </summary>
        [Multipart("----MyGreatBoundary")]
        [Post("/api/0.1/files")]
        Task<FileMetadata> UploadFile([AliasAs("File")] UploadStreamPart file,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// This uses the same multipart form and part name as UploadFile but a different route, and
        /// it returns a UserProfile instead of file metadata.
        /// </summary>
        [Multipart("----MyGreatBoundary")]
        [Post("/api/0.1/files/profile/upload")]
        Task<UserProfile> UploadProfileImage([AliasAs("File")] UploadStreamPart file,
            CancellationToken cancellationToken = default(CancellationToken));

        [Put("/api/0.1/incidents/{incidentId}/participants/{participantId}")]
        Task<Participant> AddParticipant(long incidentId, Guid participantId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// leave is a literal path segment, so leaving is a PUT, while removing another participant
        /// is a DELETE on the participants path with that participant's Guid.
        /// </summary>
        [Put("/api/0.1/incidents/{incidentId}/participants/leave")]
        Task LeaveIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken));

        [Delete("/api/0.1/incidents/{incidentId}/participants/{participantId}")]
        Task RemoveParticipant(long incidentId, Guid participantId,
            CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/profiles/profile")]
        Task<UserProfile> GetProfile(CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/profiles/{id}")]
        Task<UserProfile> GetProfileById(Guid id, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// This method and GetShortProfiles send the id list as a JSON array in the POST body,
        /// which keeps any number of ids out of the URL.
        /// </summary>
        [Post("/api/0.1/profiles/byIds")]
        Task<List<UserProfile>> GetProfilesByIds([Body] IEnumerable<Guid> idList,
            CancellationToken cancellationToken = default(CancellationToken));

        [Post("/api/0.1/profiles/short")]
        Task<List<UserProfileShort>> GetShortProfiles([Body] IEnumerable<Guid> idList,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// query is a route segment and is URL-encoded there, while realmId, page and pageCount
        /// become query values.
        /// </summary>
        [Get("/api/0.1/profiles/searchProfiles/{query}")]
        Task<PagedModel<UserProfile>> SearchProfiles(string query, Guid? realmId, int page,
            int pageCount, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// realmId, when given, is sent as a query value; the contact id is in the route and no
        /// body is posted.
        /// </summary>
        [Post("/api/0.1/contacts/{id}")]
        Task<Contact> AddContact(Guid id, Guid? realmId = null,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The flag is serialized as the JSON body true or false.
        /// </summary>
        [Post("/api/0.1/contacts/{contactId}/favorite")]
        Task ChangeFavorite(Guid contactId, [Body] bool isFavorite,
            CancellationToken cancellationToken = default(CancellationToken));

        [Delete("/api/0.1/contacts/{contactId}")]
        Task DeleteContact(Guid contactId, CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/contacts")]
        Task<List<Contact>> GetContacts(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Both paging values are required query parameters here, unlike in SearchIncidents, where
        /// they are nullable.
        /// </summary>
        [Get("/api/0.1/realms")]
        Task<PagedModel<RealmData>> GetRealms(int page, int pageSize,
            CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/realms/{appId}")]
        Task<List<RealmData>> GetRealmsByAppId(string appId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The plain and by-invite registration calls post the same parameter model and differ only
        /// in their route.
        /// </summary>
        [Post("/api/0.1/users/register")]
        Task<User> RegisterUser([Body] CreateUserParameters createUserParameters,
            CancellationToken cancellationToken = default(CancellationToken));

        [Post("/api/0.1/users/register/by-invite")]
        Task<User> RegisterUserByInvite([Body] CreateUserParameters createUserParameters,
            CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/users/info")]
        Task<UserTokenInfo> GetUserInfo(CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/users/onlineStatus")]
        Task<UserStatus> GetMyUserStatus(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The ids are sent as Guids, but the result dictionary is keyed by string.
        /// </summary>
        [Post("/api/0.1/users/statuses")]
        Task<Dictionary<string, UserStatus>> GetUsersStatuses([Body] IEnumerable<Guid> ids,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The status message is placed in the URL path, not the body, so Refit URL-encodes it
        /// there.
        /// </summary>
        [Put("/api/0.1/users/statusMessage/{statusMessage}")]
        Task UpdateStatusMessage(string statusMessage, CancellationToken cancellationToken = default(CancellationToken));
        
        
        [Put("/api/0.1/users/update")]
        Task UpdateUser([Body] UpdateUserParameters updateUserParameters,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Being marked obsolete, any call produces a compiler warning that points to UpdateUser.
        /// </summary>
        [Obsolete("Use UpdateUser")]
        [Patch("/api/0.1/users/my")]
        Task PatchUser(IEnumerable<PatchParams> patchModel,
            CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/tenants/configuration")]
        Task<TenantConfigurationViewModel> GetCurrentConfiguration(
            CancellationToken cancellationToken = default(CancellationToken));

        [Get("/api/0.1/users/tenant-infos")]
        Task<List<TenantInfo>> GetAccountTenantInfos(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// A JSON boolean is deserialized, telling whether a technician licence slot is available.
        /// </summary>
        [Get("/api/0.1/licenses/technicians/available-slot")]
        Task<bool> HasAvailableTechnicianSlot(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// As with GetMinimumAppVersion, the response body is returned as a plain string.
        /// </summary>
        [Post("/api/0.1/notifications/register")]
        Task<string> Registration([Body] DeviceRegistrationModel deviceRegistrationModel,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// registrationId and appId are not in the route, so they are sent as query values on the
        /// DELETE.
        /// </summary>
        [Delete("/api/0.1/notifications/register")]
        Task DeleteRegistration(string registrationId, string appId,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
