// Server stand-in: who is calling (token user, tenant header) and the SDK models built from the store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Remote.Sdk.Models;
using TeleService.Shared.Types;

namespace TeleService.Server
{
    /// <summary>Marks an action that takes a token without a tenant (the first login token).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NoTenantAttribute : Attribute
    {
    }

    public static class Caller
    {
        /// <summary>REST sends tortevex-tid (Remote.Sdk HttpClientExtensions), SignalR rfremote-tid (TeleService.Shared HttpConstants).</summary>
        public static readonly string[] TenantHeaders = { "tortevex-tid", TeleService.Shared.Constants.HttpConstants.TenantIdHeader };

        public static int? TenantFrom(HttpContext http)
        {
            foreach (var header in TenantHeaders)
            {
                if (int.TryParse(http.Request.Headers[header].FirstOrDefault(), out var tenantId))
                {
                    return tenantId;
                }
            }

            return int.TryParse(http.User.FindFirst("tenantId")?.Value, out var claimed) ? claimed : (int?)null;
        }

        public static Guid? UserFrom(HttpContext http) =>
            Guid.TryParse(http.User.FindFirst("sub")?.Value, out var id) ? id : (Guid?)null;
    }

    /// <summary>
    /// Base of the REST controllers: resolves the caller before each action (403 without a
    /// membership in the named tenant) and sends the queued notifications after it.
    /// </summary>
    public abstract class StoreController : ControllerBase, IAsyncActionFilter
    {
        protected Store Store { get; }
        protected Notifier Notifier { get; }
        protected HubState HubState { get; }

        protected UserRecord Me { get; private set; }
        protected int TenantId { get; private set; }
        protected MembershipRecord Membership { get; private set; }
        protected TenantRecord Tenant { get; private set; }

        private readonly List<Func<Task>> afterAction = new List<Func<Task>>();

        protected StoreController(Store store, Notifier notifier, HubState hubState)
        {
            Store = store;
            Notifier = notifier;
            HubState = hubState;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var method = (context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo;
            var anonymous = method?.IsDefined(typeof(AllowAnonymousAttribute), false) == true;
            var noTenant = method?.IsDefined(typeof(NoTenantAttribute), false) == true;
            if (!anonymous)
            {
                var userId = Caller.UserFrom(HttpContext);
                var tenantId = Caller.TenantFrom(HttpContext);
                lock (Store)
                {
                    Me = userId.HasValue ? Store.User(userId.Value) : null;
                    if (tenantId.HasValue && Me != null)
                    {
                        TenantId = tenantId.Value;
                        Membership = Me.In(TenantId);
                        Tenant = Store.Tenant(TenantId);
                    }
                }

                if (Me == null)
                {
                    context.Result = Unauthorized();
                    return;
                }

                if (!noTenant && Membership == null)
                {
                    context.Result = Errors(StatusCodes.Status403Forbidden, "NoTenant", "The user is not a member of this tenant.");
                    return;
                }
            }

            await next();
            foreach (var action in afterAction)
            {
                await action();
            }
        }

        /// <summary>Runs after the action, outside the store lock (notifications).</summary>
        protected void Later(Func<Task> action) => afterAction.Add(action);

        /// <summary>The error body the client reads: an array of {code, description}.</summary>
        protected ObjectResult Errors(int status, string code, string description) =>
            StatusCode(status, new[] { new { code, description } });

        protected bool IsExpert(MembershipRecord membership) => membership != null && membership.UserType >= UserType.Expert;

        /// <summary>Null while the user is offline.</summary>
        protected UserStatus? StatusOf(Guid userId)
        {
            lock (HubState.Lock)
            {
                return HubState.StatusOf(TenantId, userId);
            }
        }

        protected UserProfile ToProfile(UserRecord user)
        {
            var membership = user.In(TenantId);
            return new UserProfile
            {
                Id = user.Id,
                FirstName = user.FirstName ?? string.Empty,
                LastName = user.LastName ?? string.Empty,
                Company = user.Company,
                CompanyStreet = user.CompanyStreet,
                CompanyStreetNumber = user.CompanyStreetNumber,
                CompanyPostalCode = user.CompanyPostalCode,
                CompanyCity = user.CompanyCity,
                CompanyCountry = user.CompanyCountry,
                Email = user.Email,
                PhoneNumber = user.PhoneNumber ?? string.Empty,
                ProfileImage = user.ProfileImage,
                ProfileImageThumbnail = user.ProfileImageThumbnail,
                UserType = membership?.UserType ?? UserType.None,
                Status = StatusOf(user.Id) ?? UserStatus.Offline,
                StatusMessage = user.StatusMessage,
                RealmIds = membership?.RealmIds?.ToList() ?? new List<Guid>(),
            };
        }

        protected UserProfileShort ToShortProfile(UserRecord user)
        {
            var membership = user.In(TenantId);
            return new UserProfileShort
            {
                Id = user.Id,
                FirstName = user.FirstName ?? string.Empty,
                LastName = user.LastName ?? string.Empty,
                ProfileImage = user.ProfileImage,
                ProfileImageThumbnail = user.ProfileImageThumbnail,
                UserType = membership?.UserType ?? UserType.None,
                Status = StatusOf(user.Id) ?? UserStatus.Offline,
                StatusMessage = user.StatusMessage,
                RealmIds = membership?.RealmIds?.ToList() ?? new List<Guid>(),
            };
        }

        protected User ToUser(UserRecord user, int tenantId)
        {
            var membership = user.In(tenantId);
            return new User
            {
                Id = user.Id,
                AccountId = user.AccountId,
                Email = user.Email,
                FirstName = user.FirstName ?? string.Empty,
                LastName = user.LastName ?? string.Empty,
                Company = user.Company ?? string.Empty,
                CompanyStreet = user.CompanyStreet,
                CompanyStreetNumber = user.CompanyStreetNumber,
                CompanyPostalCode = user.CompanyPostalCode,
                CompanyCity = user.CompanyCity,
                CompanyCountry = user.CompanyCountry,
                UserRoleId = membership?.UserRoleId ?? 0,
                UserType = membership?.UserType ?? UserType.None,
                ProfileImage = user.ProfileImage,
                ProfileImageThumbnail = user.ProfileImageThumbnail,
                Status = UserStatus.Available,
                StatusMessage = user.StatusMessage,
                IsEnabled = true,
                PhoneNumber = user.PhoneNumber ?? string.Empty,
                RealmIds = membership?.RealmIds?.ToList() ?? new List<Guid>(),
            };
        }

        protected FileMetadata ToFileMetadata(FileRecord file) =>
            file == null
                ? null
                : new FileMetadata { Id = file.Id, ThumbnailId = file.ThumbnailId, FileName = file.FileName, MimeType = file.MimeType, Size = file.Size };

        protected Message ToMessage(MessageRecord message)
        {
            FileRecord file = null;
            if (message.Type == MessageType.File && Guid.TryParse(message.Content, out var fileId))
            {
                file = Store.Data.Files.FirstOrDefault(f => f.Id == fileId && !f.Deleted);
            }

            return new Message
            {
                Id = message.Id,
                IncidentId = message.IncidentId,
                Author = message.Author,
                Content = message.Content,
                Created = message.Created,
                MessageType = message.Type,
                FileMetadata = ToFileMetadata(file),
            };
        }

        /// <summary>The incident with its participants and, as the client expects, only its newest message.</summary>
        protected Incident ToIncident(IncidentRecord incident)
        {
            var last = Store.Data.Messages.Where(m => m.IncidentId == incident.Id).OrderByDescending(m => m.Id).FirstOrDefault();
            return new Incident
            {
                Id = incident.Id,
                Title = incident.Title,
                Description = incident.Description,
                LastUpdated = incident.LastUpdated,
                Creator = incident.Creator,
                Owner = incident.Owner,
                RealmId = incident.RealmId,
                Status = incident.Status,
                Messages = last == null ? new List<Message>() : new List<Message> { ToMessage(last) },
                Participants = incident.Participants.Select(p => new Participant { Id = p.Id, LastMessageRead = p.LastMessageRead }).ToList(),
            };
        }
    }
}
