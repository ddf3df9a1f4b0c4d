// Server stand-in: the business REST API (routes of Remote.Sdk V1/IBusinessApi.cs) on https://localhost:5001.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Remote.Sdk.Models;
using TeleService.Shared.ApiModel;
using TeleService.Shared.Notifications;
using TeleService.Shared.Permissions;
using TeleService.Shared.Types;

namespace TeleService.Server
{
    [Authorize]
    [Host("*:5001")]
    [Route("api/0.1")]
    public class BusinessController : StoreController
    {
        private const string DeletedFileText = "File deleted";

        public BusinessController(Store store, Notifier notifier, HubState hubState)
            : base(store, notifier, hubState)
        {
        }

        // ---- configuration, tenant, licences

        [AllowAnonymous]
        [HttpGet("configuration/minappversion")]
        public IActionResult GetMinimumAppVersion()
        {
            lock (Store)
            {
                return Content(Store.Data.MinAppVersion ?? "0.0.0", "text/plain");
            }
        }

        [HttpGet("tenants/configuration")]
        public IActionResult GetCurrentConfiguration()
        {
            lock (Store)
            {
                var configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<TenantConfigurationViewModel>(
                    Newtonsoft.Json.JsonConvert.SerializeObject(Tenant.Configuration ?? new TenantConfigurationViewModel()));
                configuration.TenantId = Tenant.Id;
                configuration.TenantName = Tenant.Name;
                return Ok(configuration);
            }
        }

        [HttpGet("licenses/technicians/available-slot")]
        public IActionResult HasAvailableTechnicianSlot()
        {
            lock (Store)
            {
                var limit = Tenant.Configuration?.Technicians;
                var used = Store.Data.Users.Count(u => u.In(TenantId)?.UserType == UserType.Technician);
                return Ok(limit == null || used < limit.Value);
            }
        }

        // ---- realms

        [HttpGet("realms")]
        public IActionResult GetRealms(int page = 1, int pageSize = 25)
        {
            lock (Store)
            {
                var realms = Tenant.Realms.Select(ToRealm).ToList();
                return Ok(Page(realms, page, pageSize));
            }
        }

        [AllowAnonymous]
        [HttpGet("realms/{appId}")]
        public IActionResult GetRealmsByAppId(string appId)
        {
            lock (Store)
            {
                return Ok(Store.Data.Tenants.SelectMany(t => t.Realms)
                    .Where(r => r.AppIds.Contains(appId, StringComparer.OrdinalIgnoreCase))
                    .Select(ToRealm).ToList());
            }
        }

        // ---- users

        [HttpGet("users/tenant-infos")]
        [NoTenant]
        public IActionResult GetAccountTenantInfos()
        {
            lock (Store)
            {
                return Ok(Me.Tenants.Select(m => Store.Tenant(m.TenantId)).Where(t => t != null)
                    .Select(t => new TenantInfo { TenantId = t.Id, TenantName = t.Name }).ToList());
            }
        }

        [HttpGet("users/info")]
        public IActionResult GetUserInfo()
        {
            return Ok(new UserTokenInfo { UserId = Me.Id, Permissions = Membership.Permissions ?? Store.AllPermissions, UserType = Membership.UserType });
        }

        [HttpGet("users/onlineStatus")]
        public IActionResult GetMyUserStatus() => Ok(StatusOf(Me.Id) ?? UserStatus.Offline);

        [HttpPost("users/statuses")]
        public IActionResult GetUsersStatuses([FromBody] List<Guid> ids)
        {
            var result = new Dictionary<string, UserStatus>();
            foreach (var id in (ids ?? new List<Guid>()).Distinct())
            {
                // Offline users are left out: the client shows a missing id as offline.
                var status = StatusOf(id);
                if (status.HasValue)
                {
                    result[id.ToString()] = status.Value;
                }
            }

            return Ok(result);
        }

        [HttpPut("users/statusMessage/{statusMessage}")]
        public IActionResult UpdateStatusMessage(string statusMessage)
        {
            lock (Store)
            {
                Me.StatusMessage = statusMessage;
                Store.Save();
            }

            return Ok();
        }

        [HttpPut("users/update")]
        public IActionResult UpdateUser([FromBody] UpdateUserParameters parameters)
        {
            if (parameters == null)
            {
                return Errors(StatusCodes.Status400BadRequest, "InvalidUser", "First name, last name, company and phone number are required.");
            }

            lock (Store)
            {
                Me.FirstName = parameters.FirstName;
                Me.LastName = parameters.LastName;
                Me.Company = parameters.Company;
                Me.CompanyStreet = parameters.CompanyStreet;
                Me.CompanyStreetNumber = parameters.CompanyStreetNumber;
                Me.CompanyPostalCode = parameters.CompanyPostalCode;
                Me.CompanyCity = parameters.CompanyCity;
                Me.CompanyCountry = parameters.CompanyCountry;
                Me.PhoneNumber = parameters.PhoneNumber;
                Store.Save();
            }

            return Ok();
        }

        /// <summary>JSON-patch "replace" operations whose path names a profile field (e.g. "FirstName", "/phoneNumber").</summary>
        [HttpPatch("users/my")]
        public IActionResult PatchUser([FromBody] List<PatchParams> patch)
        {
            lock (Store)
            {
                foreach (var operation in patch ?? new List<PatchParams>())
                {
                    var name = operation.Path?.Trim('/');
                    var property = typeof(UserRecord).GetProperties().FirstOrDefault(p =>
                        string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.PropertyType == typeof(string) && p.CanWrite
                        && p.Name != nameof(UserRecord.Email) && p.Name != nameof(UserRecord.Password) && p.Name != nameof(UserRecord.PasswordHash));
                    if (string.Equals(operation.Op, "replace", StringComparison.OrdinalIgnoreCase) && property != null)
                    {
                        property.SetValue(Me, operation.Value?.ToString());
                    }
                }

                Store.Save();
            }

            return Ok();
        }

        /// <summary>Open registration: the new account (token without tenant) joins the tenant of the realms it chose.</summary>
        [HttpPost("users/register")]
        [NoTenant]
        public IActionResult RegisterUser([FromBody] CreateUserParameters parameters)
        {
            lock (Store)
            {
                var realmIds = parameters?.RealmIds ?? new List<Guid>();
                var tenant = Store.Data.Tenants.FirstOrDefault(t => t.Realms.Any(r => realmIds.Contains(r.Id)));
                if (parameters == null || tenant == null)
                {
                    return Errors(StatusCodes.Status400BadRequest, "InvalidRealm", "Please choose a realm.");
                }

                return Ok(Register(Me, tenant.Id, parameters));
            }
        }

        [HttpPost("users/register/by-invite")]
        public IActionResult RegisterUserByInvite([FromBody] CreateUserParameters parameters)
        {
            lock (Store)
            {
                var user = Guid.TryParse(parameters?.AccountId, out var accountId)
                    ? Store.Data.Users.FirstOrDefault(u => u.AccountId == accountId)
                    : null;
                if (user == null)
                {
                    return Errors(StatusCodes.Status400BadRequest, "InvalidAccount", "The account does not exist.");
                }

                if (parameters.RealmIds == null || parameters.RealmIds.Count == 0)
                {
                    parameters.RealmIds = Membership.RealmIds.ToList();
                }

                return Ok(Register(user, TenantId, parameters));
            }
        }

        // ---- profiles

        [HttpGet("profiles/profile")]
        public IActionResult GetProfile()
        {
            lock (Store)
            {
                return Ok(ToProfile(Me));
            }
        }

        [HttpGet("profiles/{id:guid}")]
        public IActionResult GetProfileById(Guid id)
        {
            lock (Store)
            {
                var user = TenantUser(id);
                return user == null ? NotFound() : Ok(ToProfile(user));
            }
        }

        [HttpPost("profiles/byIds")]
        public IActionResult GetProfilesByIds([FromBody] List<Guid> ids)
        {
            lock (Store)
            {
                return Ok((ids ?? new List<Guid>()).Distinct().Select(TenantUser).Where(u => u != null).Select(ToProfile).ToList());
            }
        }

        [HttpPost("profiles/short")]
        public IActionResult GetShortProfiles([FromBody] List<Guid> ids)
        {
            lock (Store)
            {
                return Ok((ids ?? new List<Guid>()).Distinct().Select(TenantUser).Where(u => u != null).Select(ToShortProfile).ToList());
            }
        }

        [HttpGet("profiles/searchProfiles/{query}")]
        public IActionResult SearchProfiles(string query, Guid? realmId, int page = 1, int pageCount = 25)
        {
            lock (Store)
            {
                var terms = (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var found = Store.Data.Users
                    .Where(u => u.Id != Me.Id && u.In(TenantId) != null)
                    .Where(u => realmId == null || u.In(TenantId).RealmIds.Contains(realmId.Value))
                    .Where(u => terms.All(term => new[] { u.FirstName, u.LastName, u.Email, u.Company }
                        .Any(field => field?.Contains(term, StringComparison.OrdinalIgnoreCase) == true)))
                    .OrderBy(u => u.LastName).ThenBy(u => u.FirstName)
                    .Select(ToProfile).ToList();
                return Ok(Page(found, page, pageCount));
            }
        }

        // ---- contacts

        [HttpGet("contacts")]
        public IActionResult GetContacts()
        {
            lock (Store)
            {
                return Ok(MyContacts().Select(c => new Contact { ContactUserId = c.ContactUserId, IsFavorite = c.IsFavorite }).ToList());
            }
        }

        /// <summary>Adds a contact; with the tenant's createIncidentOnContactAdd and a realm, also opens an incident with the two.</summary>
        [HttpPost("contacts/{id:guid}")]
        public IActionResult AddContact(Guid id, Guid? realmId)
        {
            lock (Store)
            {
                var user = TenantUser(id);
                if (user == null || user.Id == Me.Id)
                {
                    return NotFound();
                }

                var contact = MyContacts().FirstOrDefault(c => c.ContactUserId == id);
                if (contact == null)
                {
                    contact = new ContactRecord { TenantId = TenantId, OwnerUserId = Me.Id, ContactUserId = id };
                    Store.Data.Contacts.Add(contact);
                    if (Tenant.Configuration?.CreateIncidentOnContactAdd == true && realmId.HasValue)
                    {
                        var incident = NewIncident(user.DisplayName, realmId, null);
                        AddParticipantRecord(incident, id);
                    }
                }

                Store.Save();
                return Ok(new Contact { ContactUserId = contact.ContactUserId, IsFavorite = contact.IsFavorite });
            }
        }

        [HttpPost("contacts/{contactId:guid}/favorite")]
        public IActionResult ChangeFavorite(Guid contactId, [FromBody] bool isFavorite)
        {
            lock (Store)
            {
                var contact = MyContacts().FirstOrDefault(c => c.ContactUserId == contactId);
                if (contact == null)
                {
                    return NotFound();
                }

                contact.IsFavorite = isFavorite;
                Store.Save();
                return Ok();
            }
        }

        [HttpDelete("contacts/{contactId:guid}")]
        public IActionResult DeleteContact(Guid contactId)
        {
            lock (Store)
            {
                Store.Data.Contacts.RemoveAll(c => c.TenantId == TenantId && c.OwnerUserId == Me.Id && c.ContactUserId == contactId);
                Store.Save();
                return Ok();
            }
        }

        // ---- incidents

        [HttpPost("incidents")]
        public IActionResult CreateIncident([FromBody] CreateIncidentViewModel model)
        {
            lock (Store)
            {
                if (model == null || string.IsNullOrWhiteSpace(model.Title))
                {
                    return Errors(StatusCodes.Status400BadRequest, "InvalidTitle", "A title is required.");
                }

                var incident = NewIncident(model.Title, model.RealmId, model.Owner);
                Store.Save();
                var recipients = incident.Participants.Select(p => p.Id)
                    .Concat(Store.Data.Users.Where(u => CanSee(incident, u)).Select(u => u.Id)).ToList();
                Later(() => Notifier.Incident(NotificationType.IncidentCreate, incident, Me, recipients));
                return Ok(ToIncident(incident));
            }
        }

        /// <summary>Every incident the caller can see, or with page and pageSize one page; the filter keeps incidents having all given participants.</summary>
        [HttpPost("incidents/my")]
        public IActionResult SearchIncidents(int? page, int? pageSize, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] IncidentFilter filter)
        {
            lock (Store)
            {
                var wanted = filter?.ParticipantIds ?? new List<Guid>();
                var incidents = Store.Data.Incidents
                    .Where(i => CanSee(i, Me))
                    .Where(i => i.Status != IncidentStatus.Archived)
                    .Where(i => wanted.All(id => i.Participants.Any(p => p.Id == id)))
                    .OrderByDescending(i => i.LastUpdated)
                    .Select(ToIncident).ToList();
                return Ok(Page(incidents, page ?? 1, pageSize ?? Math.Max(incidents.Count, 1)));
            }
        }

        [HttpGet("incidents/{incidentId:long}")]
        public IActionResult GetIncidentById(long incidentId)
        {
            lock (Store)
            {
                var incident = VisibleIncident(incidentId);
                return incident == null ? NotFound() : Ok(ToIncident(incident));
            }
        }

        [HttpPut("incidents/{incidentId:long}/state/accept")]
        public IActionResult AcceptIncident(long incidentId) =>
            Transition(incidentId, NotificationType.IncidentAccept, (incident, participant) =>
                IsExpert(Membership) && incident.Status == IncidentStatus.Open,
                incident =>
                {
                    incident.Status = IncidentStatus.InProgress;
                    incident.Owner = Me.Id;
                    AddParticipantRecord(incident, Me.Id);
                });

        [HttpPut("incidents/{incidentId:long}/state/close")]
        public IActionResult CloseIncident(long incidentId) =>
            Transition(incidentId, NotificationType.IncidentClose, (incident, participant) =>
                MayChangeState(incident, participant) && (incident.Status == IncidentStatus.Open || incident.Status == IncidentStatus.InProgress),
                incident => incident.Status = IncidentStatus.Closed);

        [HttpPut("incidents/{incidentId:long}/state/reopen")]
        public IActionResult ReopenIncident(long incidentId) =>
            Transition(incidentId, NotificationType.IncidentReOpened, (incident, participant) =>
                MayChangeState(incident, participant) && incident.Status == IncidentStatus.Closed,
                incident => incident.Status = IncidentStatus.Open);

        [HttpPut("incidents/{incidentId:long}/state/archive")]
        public IActionResult ArchiveIncident(long incidentId) =>
            Transition(incidentId, null, (incident, participant) =>
                MayChangeState(incident, participant) && incident.Status != IncidentStatus.Archived && Has(Permission.ArchiveIncidents),
                incident => incident.Status = IncidentStatus.Archived);

        [HttpPut("incidents/{incidentId:long}/owner")]
        public IActionResult OwnIncident(long incidentId) =>
            Transition(incidentId, NotificationType.IncidentHandover, (incident, participant) => IsExpert(Membership),
                incident =>
                {
                    incident.Owner = Me.Id;
                    AddParticipantRecord(incident, Me.Id);
                    AddMessage(incident, MessageType.Handover, Me.Id.ToString());
                });

        [HttpPut("incidents/{incidentId:long}/transferOwnership/{newOwnerId:guid}")]
        public IActionResult TransferOwnership(long incidentId, Guid newOwnerId)
        {
            lock (Store)
            {
                if (TenantUser(newOwnerId) == null)
                {
                    return NotFound();
                }
            }

            // The owner hands over (or a participant while nobody owns the incident).
            return Transition(incidentId, NotificationType.IncidentHandover, (incident, participant) => participant && (incident.Owner == null || incident.Owner == Me.Id),
                incident =>
                {
                    incident.Owner = newOwnerId;
                    AddParticipantRecord(incident, newOwnerId);
                    AddMessage(incident, MessageType.Handover, newOwnerId.ToString());
                });
        }

        [HttpPut("incidents/{incidentId:long}/title")]
        public IActionResult UpdateTitle(long incidentId, [FromBody] string title) =>
            Edit(incidentId, incident => incident.Title = title);

        [HttpPut("incidents/{incidentId:long}/description")]
        public IActionResult UpdateDescription(long incidentId, [FromBody] string description) =>
            Edit(incidentId, incident => incident.Description = description);

        [HttpPut("incidents/{incidentId:long}/participants/{participantId:guid}")]
        public IActionResult AddParticipant(long incidentId, Guid participantId)
        {
            lock (Store)
            {
                var incident = VisibleIncident(incidentId);
                if (incident == null || !IsParticipant(incident, Me.Id))
                {
                    return incident == null ? NotFound() : Forbid403();
                }

                if (TenantUser(participantId) == null)
                {
                    return NotFound();
                }

                var max = Tenant.Configuration?.MaxParticipantsPerIncident;
                if (!IsParticipant(incident, participantId) && max.HasValue && incident.Participants.Count >= max.Value)
                {
                    return Errors(StatusCodes.Status400BadRequest, "TooManyParticipants", $"An incident can have at most {max.Value} participants.");
                }

                if (!IsParticipant(incident, participantId))
                {
                    AddParticipantRecord(incident, participantId);
                    AddMessage(incident, MessageType.ParticipantAdded, participantId.ToString());
                    Store.Save();
                    var recipients = incident.Participants.Select(p => p.Id).ToList();
                    Later(() => Notifier.Incident(NotificationType.IncidentAddedUser, incident, Me, recipients));
                }

                var participant = incident.Participants.First(p => p.Id == participantId);
                return Ok(new Participant { Id = participant.Id, LastMessageRead = participant.LastMessageRead });
            }
        }

        [HttpDelete("incidents/{incidentId:long}/participants/{participantId:guid}")]
        public IActionResult RemoveParticipant(long incidentId, Guid participantId) => RemoveParticipantRecord(incidentId, participantId);

        [HttpPut("incidents/{incidentId:long}/participants/leave")]
        public IActionResult LeaveIncident(long incidentId) => RemoveParticipantRecord(incidentId, Me.Id);

        // ---- messages

        /// <summary>Newest first; at most pageCount of them, older than olderThanMessageId when given.</summary>
        [HttpGet("incidents/{incidentId:long}/messages/full")]
        public IActionResult GetIncidentMessagesWithMetadata(long incidentId, string page, string pageCount, string olderThanMessageId)
        {
            lock (Store)
            {
                var incident = VisibleIncident(incidentId);
                if (incident == null)
                {
                    return NotFound();
                }

                var pageNumber = int.TryParse(page, out var p) && p > 0 ? p : 1;
                var size = int.TryParse(pageCount, out var c) && c > 0 ? c : 25;
                var olderThan = long.TryParse(olderThanMessageId, out var o) ? o : long.MaxValue;
                return Ok(Store.Data.Messages
                    .Where(m => m.IncidentId == incidentId && m.Id < olderThan)
                    .OrderByDescending(m => m.Id)
                    .Skip((pageNumber - 1) * size).Take(size)
                    .Select(ToMessage).ToList());
            }
        }

        [HttpPost("incidents/{incidentId:long}/messages")]
        public IActionResult PostIncidentMessage(long incidentId, [FromBody] IncidentMessageParameters parameters)
        {
            lock (Store)
            {
                var incident = VisibleIncident(incidentId);
                if (incident == null || !IsParticipant(incident, Me.Id))
                {
                    return incident == null ? NotFound() : Forbid403();
                }

                if (string.IsNullOrEmpty(parameters?.Content))
                {
                    return Errors(StatusCodes.Status400BadRequest, "EmptyMessage", "The message is empty.");
                }

                var isFile = parameters.Type == MessageType.File;
                if (isFile && !(Guid.TryParse(parameters.Content, out var fileId) && Store.Data.Files.Any(f => f.Id == fileId && f.TenantId == TenantId && !f.Deleted)))
                {
                    return Errors(StatusCodes.Status400BadRequest, "UnknownFile", "The file does not exist.");
                }

                var message = AddMessage(incident, isFile ? MessageType.File : MessageType.Text, parameters.Content);
                var mine = incident.Participants.First(x => x.Id == Me.Id);
                mine.LastMessageRead = message.Id;
                Store.Save();
                var recipients = incident.Participants.Select(x => x.Id).ToList();
                Later(() => Notifier.Incident(isFile ? NotificationType.IncidentNewFile : NotificationType.IncidentNewMessage,
                    incident, Me, recipients, message.Id.ToString()));
                return Ok(ToMessage(message));
            }
        }

        [HttpPut("incidents/{incidentId:long}/messages/{messageId:long}/read")]
        public IActionResult SetLastReadMessage(long incidentId, long messageId)
        {
            lock (Store)
            {
                var incident = VisibleIncident(incidentId);
                var participant = incident?.Participants.FirstOrDefault(x => x.Id == Me.Id);
                if (participant == null)
                {
                    return incident == null ? NotFound() : Forbid403();
                }

                participant.LastMessageRead = Math.Max(participant.LastMessageRead ?? 0, messageId);
                Store.Save();
                return Ok();
            }
        }

        // ---- files

        [HttpPost("files")]
        public IActionResult UploadFile([FromForm(Name = "File")] IFormFile file)
        {
            if (file == null)
            {
                return Errors(StatusCodes.Status400BadRequest, "NoFile", "No file was sent.");
            }

            var record = SaveFile(file, false);
            lock (Store)
            {
                return Ok(ToFileMetadata(record));
            }
        }

        [HttpPost("files/profile/upload")]
        public IActionResult UploadProfileImage([FromForm(Name = "File")] IFormFile file)
        {
            if (file == null)
            {
                return Errors(StatusCodes.Status400BadRequest, "NoFile", "No file was sent.");
            }

            var record = SaveFile(file, true);
            lock (Store)
            {
                Me.ProfileImage = record.Id.ToString();
                Me.ProfileImageThumbnail = (record.ThumbnailId ?? record.Id).ToString();
                Store.Save();
                return Ok(ToProfile(Me));
            }
        }

        [HttpGet("files/{fileId:guid}")]
        public IActionResult GetFile(Guid fileId) => SendFile(fileId, false);

        [HttpGet("files/profile/{imageId:guid}")]
        public IActionResult GetProfileImage(Guid imageId) => SendFile(imageId, true);

        [HttpGet("files/{fileId:guid}/metadata")]
        public IActionResult GetFileMetadata(Guid fileId)
        {
            lock (Store)
            {
                var file = AccessibleFile(fileId);
                return file == null ? NotFound() : Ok(ToFileMetadata(file));
            }
        }

        /// <summary>Only the uploader deletes; the file's chat messages become a text note in place.</summary>
        [HttpDelete("files/{fileId:guid}")]
        public IActionResult DeleteFile(Guid fileId)
        {
            var notifications = new List<IncidentRecord>();
            lock (Store)
            {
                var file = AccessibleFile(fileId);
                if (file == null)
                {
                    return NotFound();
                }

                if (file.Uploader != Me.Id || !Has(Permission.DeleteOwnFilesInChat))
                {
                    return Forbid403();
                }

                foreach (var id in new[] { file.Id, file.ThumbnailId }.Where(id => id.HasValue))
                {
                    var record = Store.Data.Files.FirstOrDefault(f => f.Id == id.Value);
                    if (record != null)
                    {
                        record.Deleted = true;
                        System.IO.File.Delete(Store.FilePath(record.Id));
                    }
                }

                foreach (var message in Store.Data.Messages.Where(m => m.Type == MessageType.File && m.Content == fileId.ToString()))
                {
                    message.Type = MessageType.Text;
                    message.Content = DeletedFileText;
                    var incident = Store.Data.Incidents.FirstOrDefault(i => i.Id == message.IncidentId);
                    if (incident != null)
                    {
                        incident.LastUpdated = DateTime.UtcNow;
                        notifications.Add(incident);
                    }
                }

                Store.Save();
                foreach (var incident in notifications.Distinct())
                {
                    var recipients = incident.Participants.Select(p => p.Id).ToList();
                    Later(() => Notifier.Incident(NotificationType.IncidentMessageDeleted, incident, Me, recipients));
                }

                return Ok();
            }
        }

        // ---- notifications (device registration; no push service here, the hub delivers)

        [HttpPost("notifications/register")]
        public IActionResult Registration([FromBody] DeviceRegistrationModel device)
        {
            lock (Store)
            {
                var existing = Store.Data.Devices.FirstOrDefault(d => d.UserId == Me.Id && d.TenantId == TenantId && device != null
                    && d.Device.AppId == device.AppId && d.Device.PnsChannelHandle == device.PnsChannelHandle);
                if (existing == null)
                {
                    existing = new DeviceRecord { RegistrationId = Guid.NewGuid().ToString(), TenantId = TenantId, UserId = Me.Id };
                    Store.Data.Devices.Add(existing);
                }

                existing.Device = device ?? new DeviceRegistrationModel();
                Store.Save();
                return Content(existing.RegistrationId, "text/plain");
            }
        }

        [HttpDelete("notifications/register")]
        public IActionResult DeleteRegistration(string registrationId, string appId)
        {
            lock (Store)
            {
                Store.Data.Devices.RemoveAll(d => d.RegistrationId == registrationId && d.UserId == Me.Id);
                Store.Save();
                return Ok();
            }
        }

        // ---- helpers (called under the store lock)

        private static PagedModel<T> Page<T>(List<T> all, int page, int pageSize)
        {
            page = Math.Max(page, 1);
            pageSize = Math.Clamp(pageSize, 1, ushort.MaxValue);
            return new PagedModel<T>(all.Skip((page - 1) * pageSize).Take(pageSize).ToList(), (ulong)all.Count,
                (ushort)Math.Min(page, ushort.MaxValue), (ushort)pageSize);
        }

        private static RealmData ToRealm(RealmRecord realm) => new RealmData { Id = realm.Id, Brand = realm.Brand, Region = realm.Region };

        private bool Has(Permission permission) => PermissionsHelper.HasPermission(Membership.Permissions ?? Store.AllPermissions, permission);

        private IActionResult Forbid403() => Errors(StatusCodes.Status403Forbidden, "Forbidden", "This is not allowed.");

        private UserRecord TenantUser(Guid id)
        {
            var user = Store.User(id);
            return user?.In(TenantId) != null ? user : null;
        }

        private IEnumerable<ContactRecord> MyContacts() =>
            Store.Data.Contacts.Where(c => c.TenantId == TenantId && c.OwnerUserId == Me.Id);

        private static bool IsParticipant(IncidentRecord incident, Guid userId) => incident.Participants.Any(p => p.Id == userId);

        /// <summary>Participants see an incident; experts also see open incidents nobody owns yet (in their realms).</summary>
        private bool CanSee(IncidentRecord incident, UserRecord user)
        {
            var membership = user.In(incident.TenantId);
            if (incident.TenantId != TenantId || membership == null)
            {
                return false;
            }

            return IsParticipant(incident, user.Id)
                   || (IsExpert(membership) && incident.Status == IncidentStatus.Open && incident.Owner == null
                       && (incident.RealmId == null || membership.RealmIds.Count == 0 || membership.RealmIds.Contains(incident.RealmId.Value)));
        }

        private IncidentRecord VisibleIncident(long incidentId)
        {
            var incident = Store.Data.Incidents.FirstOrDefault(i => i.Id == incidentId);
            return incident != null && CanSee(incident, Me) ? incident : null;
        }

        /// <summary>Experts may change the state of incidents they take part in; technicians only of those they created.</summary>
        private bool MayChangeState(IncidentRecord incident, bool participant) =>
            IsExpert(Membership) ? participant || incident.Owner == null : incident.Creator == Me.Id;

        private IActionResult Transition(long incidentId, NotificationType? notification, Func<IncidentRecord, bool, bool> allowed, Action<IncidentRecord> change)
        {
            lock (Store)
            {
                var incident = VisibleIncident(incidentId);
                if (incident == null)
                {
                    return NotFound();
                }

                if (!allowed(incident, IsParticipant(incident, Me.Id)))
                {
                    return Forbid403();
                }

                change(incident);
                incident.LastUpdated = DateTime.UtcNow;
                Store.Save();
                if (notification.HasValue)
                {
                    var recipients = incident.Participants.Select(p => p.Id).ToList();
                    Later(() => Notifier.Incident(notification.Value, incident, Me, recipients));
                }

                return Ok(ToIncident(incident));
            }
        }

        private IActionResult Edit(long incidentId, Action<IncidentRecord> change)
        {
            lock (Store)
            {
                var incident = VisibleIncident(incidentId);
                if (incident == null || !IsParticipant(incident, Me.Id))
                {
                    return incident == null ? NotFound() : Forbid403();
                }

                change(incident);
                incident.LastUpdated = DateTime.UtcNow;
                Store.Save();
                return Ok();
            }
        }

        private IActionResult RemoveParticipantRecord(long incidentId, Guid participantId)
        {
            lock (Store)
            {
                var incident = VisibleIncident(incidentId);
                if (incident == null || !IsParticipant(incident, Me.Id))
                {
                    return incident == null ? NotFound() : Forbid403();
                }

                // Others are removed with the permission, never the creator or the owner.
                if (participantId != Me.Id && (!Has(Permission.RemoveIncidentParticipants) || participantId == incident.Creator || participantId == incident.Owner))
                {
                    return Forbid403();
                }

                var recipients = incident.Participants.Select(p => p.Id).ToList();
                if (incident.Participants.RemoveAll(p => p.Id == participantId) > 0)
                {
                    if (incident.Owner == participantId)
                    {
                        incident.Owner = null;
                    }

                    AddMessage(incident, MessageType.ParticipantRemoved, participantId.ToString());
                    Store.Save();
                    Later(() => Notifier.Incident(NotificationType.IncidentRemovedUser, incident, Me, recipients));
                }

                return Ok();
            }
        }

        private IncidentRecord NewIncident(string title, Guid? realmId, Guid? owner)
        {
            var incident = new IncidentRecord
            {
                Id = Store.NextIncidentId(),
                TenantId = TenantId,
                Title = title,
                RealmId = realmId ?? (Membership.RealmIds.Count > 0 ? Membership.RealmIds[0] : (Guid?)null),
                Status = IncidentStatus.Open,
                Creator = Me.Id,
                Owner = owner,
                LastUpdated = DateTime.UtcNow,
            };
            incident.Participants.Add(new Participant { Id = Me.Id, LastMessageRead = 0 });
            if (owner.HasValue && TenantUser(owner.Value) != null)
            {
                AddParticipantRecord(incident, owner.Value);
            }

            Store.Data.Incidents.Add(incident);
            return incident;
        }

        private static void AddParticipantRecord(IncidentRecord incident, Guid userId)
        {
            if (!IsParticipant(incident, userId))
            {
                incident.Participants.Add(new Participant { Id = userId, LastMessageRead = 0 });
            }
        }

        private MessageRecord AddMessage(IncidentRecord incident, MessageType type, string content)
        {
            var message = new MessageRecord
            {
                Id = Store.NextMessageId(),
                IncidentId = incident.Id,
                Author = Me.Id,
                Type = type,
                Content = content,
                Created = DateTime.UtcNow,
            };
            Store.Data.Messages.Add(message);
            incident.LastUpdated = message.Created;
            return message;
        }

        private User Register(UserRecord user, int tenantId, CreateUserParameters parameters)
        {
            user.FirstName = parameters.FirstName ?? user.FirstName;
            user.LastName = parameters.LastName ?? user.LastName;
            user.Company = parameters.Company ?? user.Company;
            user.PhoneNumber = parameters.PhoneNumber ?? user.PhoneNumber;
            var membership = user.In(tenantId);
            if (membership == null)
            {
                membership = new MembershipRecord { TenantId = tenantId, UserType = UserType.Technician, Permissions = Store.AllPermissions };
                user.Tenants.Add(membership);
            }

            var tenant = Store.Tenant(tenantId);
            membership.RealmIds = (parameters.RealmIds ?? new List<Guid>()).Where(id => tenant.Realms.Any(r => r.Id == id)).ToList();
            Store.Save();
            return ToUser(user, tenantId);
        }

        /// <summary>Stores an upload; an image gets a thumbnail (a copy: no image library here).</summary>
        private FileRecord SaveFile(IFormFile file, bool isProfileImage)
        {
            var record = new FileRecord
            {
                Id = Guid.NewGuid(),
                TenantId = TenantId,
                Uploader = Me.Id,
                FileName = Path.GetFileName(file.FileName),
                MimeType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType,
                Size = file.Length,
                Created = DateTime.UtcNow,
                IsProfileImage = isProfileImage,
            };
            using (var stream = System.IO.File.Create(Store.FilePath(record.Id)))
            {
                file.CopyTo(stream);
            }

            FileRecord thumbnail = null;
            if (record.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                thumbnail = new FileRecord
                {
                    Id = Guid.NewGuid(),
                    TenantId = TenantId,
                    Uploader = Me.Id,
                    FileName = "thumbnail_" + record.FileName,
                    MimeType = record.MimeType,
                    Size = record.Size,
                    Created = record.Created,
                    IsProfileImage = isProfileImage,
                };
                System.IO.File.Copy(Store.FilePath(record.Id), Store.FilePath(thumbnail.Id));
                record.ThumbnailId = thumbnail.Id;
            }

            lock (Store)
            {
                Store.Data.Files.Add(record);
                if (thumbnail != null)
                {
                    Store.Data.Files.Add(thumbnail);
                }

                Store.Save();
            }

            return record;
        }

        /// <summary>
        /// Profile images are open to the tenant; other files to their uploader and to the
        /// participants of an incident whose messages carry them (or their thumbnail).
        /// </summary>
        private FileRecord AccessibleFile(Guid fileId)
        {
            var file = Store.Data.Files.FirstOrDefault(f => f.Id == fileId && f.TenantId == TenantId && !f.Deleted);
            if (file == null || file.IsProfileImage || file.Uploader == Me.Id)
            {
                return file;
            }

            var main = Store.Data.Files.FirstOrDefault(f => f.ThumbnailId == fileId) ?? file;
            var incidents = Store.Data.Messages.Where(m => m.Type == MessageType.File && m.Content == main.Id.ToString()).Select(m => m.IncidentId).ToHashSet();
            return Store.Data.Incidents.Any(i => incidents.Contains(i.Id) && IsParticipant(i, Me.Id)) ? file : null;
        }

        private IActionResult SendFile(Guid fileId, bool profileImage)
        {
            FileRecord file;
            lock (Store)
            {
                file = AccessibleFile(fileId);
            }

            if (file == null || (profileImage && !file.IsProfileImage) || !System.IO.File.Exists(Store.FilePath(file.Id)))
            {
                return NotFound();
            }

            return PhysicalFile(Store.FilePath(file.Id), file.MimeType, file.FileName);
        }
    }
}
