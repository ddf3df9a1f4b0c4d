/*
 * Maps the app's business operations onto calls of the IBusinessApi client. Each call runs inside
 * a lambda passed to the base service's ExecuteSafeAsync, and the cancellation token is passed
 * through where the method takes one. Most methods use the shared ServiceClient. The version
 * check, tenant lookup and self-registration instead build a short-lived client over their own
 * HttpClient from HttpManager, dispose it afterwards and pass false to ExecuteSafeAsync. Some
 * methods reshape the reply: statuses are keyed by parsed Guid, incident search keeps only the
 * page's list, and downloads return a temp file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;
using Remote.Sdk.Extensions;
using Remote.Sdk.Models;
using Remote.Sdk.Stream;
using Remote.Sdk.V1;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using TeleService.Shared.ApiModel;
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Service.Api
{
    /// <summary>
    /// Client for the business service: profiles, contacts, incidents, messages, files and
    /// registration, mapped onto <see cref="IBusinessApi"/>.
    /// </summary>
    public class ApiService : BaseService<IBusinessApi>, IApiService, IService
    {
        /// <summary>
        /// Turns a stored File into its absolute path on disk; only UploadFileAsync uses it.
        /// </summary>
        private readonly IFileAccess fileAccess;

        /// <summary>
        /// Overrides the base's address with the business service URL from ApiConfigurationManager.
        /// </summary>
        protected override string BaseUrl => ApiConfigurationManager.BusinessServiceUrl;

        public ApiService(ILogger logger, IConnectivity connectivity, IHttpManager httpManager, IFileAccess fileAccess)
            : base(logger, connectivity, httpManager)
        {
            this.fileAccess = fileAccess;
        }

        public Task<List<UserProfile>> GetProfilesByIds(IEnumerable<Guid> ids, CancellationToken cancellationToken)
        {
            // The lambda defers the request, so ServiceClient is read and the call made only when
            // ExecuteSafeAsync invokes it; the ids sequence is passed to the client unchanged.
            return ExecuteSafeAsync(() => ServiceClient.GetProfilesByIds(ids, cancellationToken));
        }

        public Task<UserProfile> GetProfile(CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.GetProfile(cancellationToken));
        }

        public Task<UserProfile> GetProfileById(Guid id, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.GetProfileById(id, cancellationToken));
        }

        public Task<List<UserProfileShort>> GetShortProfilesByIds(IEnumerable<Guid> ids, CancellationToken cancellationToken)
        {
            // Backed by the client's GetShortProfiles and returns the UserProfileShort form rather
            // than full profiles.
            return ExecuteSafeAsync(() => ServiceClient.GetShortProfiles(ids, cancellationToken));
        }

        public async Task<Dictionary<Guid, UserStatus>> GetUserStatuses(IEnumerable<Guid> ids, CancellationToken cancellationToken)
        {
            // The reply's keys are strings and are turned into Guids below.
            var statuses = await ExecuteSafeAsync(() => ServiceClient.GetUsersStatuses(ids, cancellationToken));
            // Guid.Parse throws FormatException on a key that is not a Guid. It ignores case, so
            // two keys differing only in letter case parse to the same Guid and make ToDictionary
            // throw ArgumentException.
            return statuses.ToDictionary(status => Guid.Parse(status.Key), status => status.Value);
        }

        public Task<PagedModel<UserProfile>> SearchProfiles(string query, int page, int pageCount, CancellationToken cancellationToken, Guid? realmId = null)
        {
            // The client takes realmId second, before the paging values, while this method takes
            // it last and optional; a null realmId is passed on as null.
            return ExecuteSafeAsync(() => ServiceClient.SearchProfiles(query, realmId, page, pageCount, cancellationToken));
        }

        /// <summary>
        /// The route patches the calling user ("users/my"), so id is not sent.
        /// </summary>
        public Task UpdateUser(Guid id, IEnumerable<PatchParams> patchInfo, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.PatchUser(patchInfo, cancellationToken));
        }

        public Task UpdateStatusMessage(string statusMessage, CancellationToken cancellationToken)
        {
            // Replaces the user's status message with the given text.
            return ExecuteSafeAsync(() => ServiceClient.UpdateStatusMessage(statusMessage, cancellationToken));
        }

        public Task<List<Contact>> GetContacts(CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.GetContacts(cancellationToken));
        }

        public Task<Contact> AddContact(Guid accountId, Guid? realmId, CancellationToken cancellationToken)
        {
            // realmId may be null and is passed on as is.
            return ExecuteSafeAsync(() => ServiceClient.AddContact(accountId, realmId, cancellationToken));
        }

        public Task DeleteContactByIdAsync(Guid contactId, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.DeleteContact(contactId, cancellationToken));
        }

        public Task ChangeFavouriteAsync(Guid contactId, bool isFavourite, CancellationToken cancellationToken)
        {
            // Sets or clears the favourite flag on an existing contact, found by its contact id
            // rather than an account id.
            return ExecuteSafeAsync(() => ServiceClient.ChangeFavorite(contactId, isFavourite, cancellationToken));
        }

        public async Task<List<Incident>> SearchIncidents(int? page, int? pageCount, IncidentFilter filter, CancellationToken cancellationToken)
        {
            // page and pageCount may be null and are passed on unchanged.
            var incidents = await ExecuteSafeAsync(() => ServiceClient.SearchIncidents(page, pageCount, filter, cancellationToken));
            // Only the page's list is returned; the rest of the paged reply is dropped.
            return incidents.PageList;
        }

        public Task<Incident> GetIncident(long id, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.GetIncidentById(id, cancellationToken));
        }

        /// <summary>
        /// An empty olderThanMessageId is sent as null, so Refit leaves it out of the query.
        /// </summary>
        public Task<List<Message>> GetIncidentMessages(long incidentId, int? pageNumber = null, int? pageCount = null, string olderThanMessageId = "", CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null pageNumber or pageCount stays null through the ?. conversion and is left out
            // of the query as well.
            return ExecuteSafeAsync(() => ServiceClient.GetIncidentMessagesWithMetadata(incidentId,
                pageNumber?.ToString(),
                pageCount?.ToString(),
                string.IsNullOrEmpty(olderThanMessageId) ? null : olderThanMessageId,
                cancellationToken));
        }

        /// <summary>
        /// skip is the route's 1-based page and take its page size; the route counts
        /// olderThanMessageId exclusively, so take 1, skip 1 from Id + 1 yields message Id.
        /// </summary>
        public Task<List<Message>> GetIncidentMessages(long incidentId, string startFromMessageId, int take, int skip, CancellationToken cancellationToken = default(CancellationToken))
        {
            // skip goes in the page-number slot and take in the page-count slot. An empty
            // startFromMessageId is passed through unchanged, unlike in the overload above.
            return ExecuteSafeAsync(() => ServiceClient.GetIncidentMessagesWithMetadata(incidentId,
                skip.ToString(),
                take.ToString(),
                startFromMessageId,
                cancellationToken));
        }

        public Task<Message> SendIncidentMessage(long incidentId, IncidentMessageParameters message, CancellationToken cancellationToken)
        {
            // Returns the message as the service stored it.
            return ExecuteSafeAsync(() => ServiceClient.PostIncidentMessage(incidentId, message, cancellationToken));
        }

        public Task<Incident> CreateIncident(Guid creator, Guid? owner, Guid? realmId, string title, CancellationToken cancellationToken)
        {
            // Owner and RealmId are nullable and copied as given; the creator is always set.
            var createIncidentViewModel = new CreateIncidentViewModel
            {
                Creator = creator,
                Owner = owner,
                RealmId = realmId,
                Title = title
            };

            return ExecuteSafeAsync(() => ServiceClient.CreateIncident(createIncidentViewModel, cancellationToken));
        }

        /// <summary>
        /// The state-changing incident calls below each return the updated Incident from the
        /// service.
        /// </summary>
        public Task<Incident> AcceptIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return ExecuteSafeAsync(() => ServiceClient.AcceptIncident(incidentId, cancellationToken));
        }

        public Task<Incident> ReopenIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return ExecuteSafeAsync(() => ServiceClient.ReopenIncident(incidentId, cancellationToken));
        }

        public Task<Incident> ArchiveIncident(long incidentId, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.ArchiveIncident(incidentId, cancellationToken));
        }

        public Task<Incident> CloseIncident(long incidentId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return ExecuteSafeAsync(() => ServiceClient.CloseIncident(incidentId, cancellationToken));
        }

        public Task<Incident> TakeIncidentOwnership(long incidentId, CancellationToken cancellationToken)
        {
            // Backed by the client's OwnIncident.
            return ExecuteSafeAsync(() => ServiceClient.OwnIncident(incidentId, cancellationToken));
        }

        public Task UpdateIncidentTitle(long incidentId, string incidentTitle, CancellationToken cancellationToken)
        {
            // The new title is sent as given; no result is returned.
            return ExecuteSafeAsync(() => ServiceClient.UpdateTitle(incidentId, incidentTitle, cancellationToken));
        }

        public Task UpdateIncidentDescription(long incidentId, string incidentDescription, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.UpdateDescription(incidentId, incidentDescription, cancellationToken));
        }

        public Task AddParticipant(long incidentId, Guid participantId, CancellationToken cancellationToken)
        {
            // Adds the given user as a participant of the incident.
            return ExecuteSafeAsync(() => ServiceClient.AddParticipant(incidentId, participantId, cancellationToken));
        }

        public Task RemoveParticipant(long incidentId, Guid participantId, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(() => ServiceClient.RemoveParticipant(incidentId, participantId, cancellationToken));
        }

        public Task LeaveIncident(long incidentId, CancellationToken cancellationToken)
        {
            // The calling user leaves the incident, so no user id is sent.
            return ExecuteSafeAsync(() => ServiceClient.LeaveIncident(incidentId, cancellationToken));
        }

        public Task HandoverIncidentOwnership(long incidentId, Guid newOwnerId, CancellationToken cancellationToken)
        {
            // Backed by the client's TransferOwnership, with the new owner's id.
            return ExecuteSafeAsync(() => ServiceClient.TransferOwnership(incidentId, newOwnerId, cancellationToken));
        }

        public Task DeleteFileAsync(Guid fileId, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(async () =>
            {
                // The reply's content is not read, only released.
                var content = await ServiceClient.DeleteFile(fileId, cancellationToken);
                // The ?. lets a null reply pass without error.
                content?.Dispose();
            });
        }

        /// <summary>
        /// The file is read from its place in the app folder. The stream is opened inside the
        /// action, so a retried request sends the file from its start.
        /// </summary>
        public Task<FileMetadata> UploadFileAsync(File file, Action<long> bytesSent, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(async () =>
            {
                // The await sits inside the using, so the stream stays open until the upload has
                // finished. Returning the upload task without awaiting it would dispose the stream
                // while it is still being sent.
                using (var stream = System.IO.File.OpenRead(fileAccess.GetAbsolutePath(file)))
                {
                    // The part carries the stream, the File's name and MIME type, and bytesSent
                    // for progress.
                    return await ServiceClient.UploadFile(new UploadStreamPart(stream, file.Name, file.MimeType, bytesSent), cancellationToken);
                }
            });
        }

        public Task<UserProfile> UploadProfileImageAsync(string filePath, Action<long> bytesSent, CancellationToken cancellationToken)
        {
            // Only the file name is sent, e.g. "/data/pics/me.jpg" gives "me.jpg", and its
            // extension picks the MIME type below.
            var fileName = System.IO.Path.GetFileName(filePath);

            return ExecuteSafeAsync(async () =>
            {
                // Opened directly from the caller's path, not through fileAccess.
                using (var stream = System.IO.File.OpenRead(filePath))
                {
                    return await ServiceClient.UploadProfileImage(new UploadStreamPart(stream, fileName, MimeTypes.GetMimeType(fileName), bytesSent), cancellationToken);
                }
            });
        }

        public Task<FileContentResult> DownloadFileAsync(Guid fileId, Action<long> bytesReceived, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(async () =>
            {
                // The response content is disposed only after DownloadToFile has finished writing.
                using (var content = await ServiceClient.GetFile(fileId, cancellationToken))
                {
                    // Only the temp file path comes back; the caller works with the file on disk.
                    return new FileContentResult
                    {
                        DownloadedFileTempPath = await content.DownloadToFile(bytesReceived, cancellationToken)
                    };
                }
            });
        }

        /// <summary>
        /// Asked before any token exists and from within token requests, so it goes through an
        /// unauthenticated client and never refreshes the token on failure.
        /// </summary>
        public Task<string> GetMinimumAppVersionAsync()
        {
            return ExecuteSafeAsync(async () =>
            {
                // A new HttpClient is made for this one request and disposed when it ends.
                using (var httpClient = HttpManager.CreateSecureHttpClient(true))
                {
                    // Builds a client over that HttpClient instead of using the shared
                    // ServiceClient.
                    var client = CreateClient(httpClient);
                    return await client.GetMinimumAppVersion();
                }
            }, false);
        }

        public Task<PagedModel<RealmData>> GetRealms(int page, int pageCount, CancellationToken cancellationToken)
        {
            // page and pageCount select one page of realms.
            return ExecuteSafeAsync(() => ServiceClient.GetRealms(page, pageCount, cancellationToken));
        }

        public Task<List<RealmData>> GetRealmsByAppId(string appId, CancellationToken cancellationToken)
        {
            // Returns every realm the service lists for the given app id, unpaged.
            return ExecuteSafeAsync(() => ServiceClient.GetRealmsByAppId(appId, cancellationToken));
        }

        public Task<TenantConfigurationViewModel> GetTenantConfiguration()
        {
            // Takes no cancellation token.
            return ExecuteSafeAsync(() => ServiceClient.GetCurrentConfiguration());
        }

        public Task SetLastReadMessage(long incidentId, long messageId)
        {
            // Records messageId as the last read message of the incident; takes no cancellation
            // token.
            return ExecuteSafeAsync(() => ServiceClient.SetLastReadMessage(incidentId, messageId));
        }

        /// <summary>
        /// Runs on a client carrying a token for the given credentials, not the shared client.
        /// A failure is not retried, since a retry would refresh the stored user's token.
        /// </summary>
        public Task<TenantInfosAndToken> GetAccountTenantsInfo(string accountName, string password, CancellationToken cancellationToken = default(CancellationToken))
        {
            return ExecuteSafeAsync(async () =>
            {
                // The token for the given credentials is obtained while this HttpClient is built,
                // before any request is made.
                using (var httpClient = await HttpManager.CreateSecureHttpClientAndToken(accountName, password))
                {
                    var client = CreateClient(httpClient);
                    // This request carries the token of the given account.
                    var tenantInfos = await client.GetAccountTenantInfos(cancellationToken);

                    // Parameter is the header value after its scheme, e.g. "Bearer abc" gives
                    // "abc"; with no Authorization header the Token is null.
                    return new TenantInfosAndToken
                    {
                        TenantInfos = tenantInfos,
                        Token = httpClient.DefaultRequestHeaders.Authorization?.Parameter
                    };
                }
            }, false);
        }

        /// <summary>
        /// The new account registers itself, on a client carrying its own token.
        /// </summary>
        public Task<User> RegisterUser(string accountName, string password, CreateUserParameters userParameters, CancellationToken cancellationToken)
        {
            return ExecuteSafeAsync(async () =>
            {
                // As in GetAccountTenantsInfo, the HttpClient carries a token for the given
                // account and is disposed after the call.
                using (var httpClient = await HttpManager.CreateSecureHttpClientAndToken(accountName, password))
                {
                    var client = CreateClient(httpClient);
                    return await client.RegisterUser(userParameters, cancellationToken);
                }
            }, false);
        }

        public Task<User> RegisterUserByInvite(CreateUserParameters userParameters, CancellationToken cancellationToken)
        {
            // Unlike RegisterUser, this goes through the shared ServiceClient and its token.
            return ExecuteSafeAsync(() => ServiceClient.RegisterUserByInvite(userParameters, cancellationToken));
        }

        public Task<UserTokenInfo> GetUserInfo(CancellationToken cancellationToken)
        {
            // Returns the token information the service holds for the current user.
            return ExecuteSafeAsync(() => ServiceClient.GetUserInfo(cancellationToken));
        }

        public Task<bool> HasAvailableTechnicianSlot(CancellationToken cancellationToken)
        {
            // Returns the service's yes or no on whether a technician slot is free.
            return ExecuteSafeAsync(() => ServiceClient.HasAvailableTechnicianSlot(cancellationToken));
        }

        public Task<string> RegisterDeviceForNotifications(DeviceRegistrationModel deviceModel, CancellationToken cancellationToken)
        {
            // The model's Platform was set from the device when it was built; the service's string
            // reply is returned unchanged.
            return ExecuteSafeAsync(() => ServiceClient.Registration(deviceModel, cancellationToken));
        }

        public Task UnregisterDeviceForNotifications(string deviceRegistrationId, string appId, CancellationToken cancellationToken)
        {
            // Removes the registration named by the given id and app id.
            return ExecuteSafeAsync(() => ServiceClient.DeleteRegistration(deviceRegistrationId, appId, cancellationToken));
        }
    }
}
