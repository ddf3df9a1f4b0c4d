// Server stand-in: the SignalR hub at /communication (channel relay, presence, calls) and the personal notifications.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Remote.Sdk.Models;
using TeleService.Shared.ApiModel.Call;
using TeleService.Shared.ApiModel.Ice;
using TeleService.Shared.Hubs;
using TeleService.Shared.Hubs.Models;
using TeleService.Shared.Notifications;
using TeleService.Shared.Types;

namespace TeleService.Server
{
    public class HubConnectionInfo
    {
        public string Id { get; set; }
        public Guid UserId { get; set; }
        public int TenantId { get; set; }
        public bool AutoAway { get; set; }
        public Dictionary<string, string> Records { get; } = new Dictionary<string, string>();
        public HashSet<string> Channels { get; } = new HashSet<string>();
    }

    public class CallRoom
    {
        public bool Active { get; set; }
        public Guid Caller { get; set; }
        public Guid Moderator { get; set; }
        public DateTime Started { get; set; }
        public HashSet<Guid> Joined { get; } = new HashSet<Guid>();
        public HashSet<Guid> Declined { get; } = new HashSet<Guid>();
    }

    /// <summary>Connections, channel members, presence and calls; every member is used under Lock.</summary>
    public class HubState
    {
        public object Lock { get; } = new object();
        public Dictionary<string, HubConnectionInfo> Connections { get; } = new Dictionary<string, HubConnectionInfo>();
        /// <summary>Key: tenant and channel (channels are scoped per tenant).</summary>
        public Dictionary<string, HashSet<string>> Channels { get; } = new Dictionary<string, HashSet<string>>();
        public HashSet<(int, Guid)> ManualAway { get; } = new HashSet<(int, Guid)>();
        public Dictionary<string, CallRoom> Calls { get; } = new Dictionary<string, CallRoom>();

        public static string Key(int tenantId, string channel) => tenantId + "|" + channel;

        /// <summary>Null while the user has no connection: the client shows users missing from a status map as offline.</summary>
        public UserStatus? StatusOf(int tenantId, Guid userId)
        {
            var connections = Connections.Values.Where(c => c.TenantId == tenantId && c.UserId == userId).ToList();
            if (connections.Count == 0)
            {
                return null;
            }

            if (connections.Any(c => c.Channels.Any(ch => Calls.TryGetValue(Key(tenantId, ch), out var call) && call.Active)))
            {
                return UserStatus.InCall;
            }

            if (ManualAway.Contains((tenantId, userId)))
            {
                return UserStatus.Away;
            }

            return connections.All(c => c.AutoAway) ? UserStatus.Inactive : UserStatus.Available;
        }
    }

    /// <summary>Sends the flat string-map notifications the client parses (RequesterClient.Core Notifications/RemoteNotification.cs).</summary>
    public class Notifier
    {
        private readonly IHubContext<CommunicationHub> hub;

        public Notifier(IHubContext<CommunicationHub> hub)
        {
            this.hub = hub;
        }

        public static string UserGroup(int tenantId, Guid userId) => $"user|{tenantId}|{userId}";

        public static string Payload(NotificationType type, Dictionary<string, string> data)
        {
            data["type"] = ((int)type).ToString(CultureInfo.InvariantCulture);
            if (!data.ContainsKey("id"))
            {
                data["id"] = Guid.NewGuid().ToString();
            }

            data["utcTimestamp"] = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
            return JsonConvert.SerializeObject(data);
        }

        public Task ToUser(int tenantId, Guid userId, string payload) =>
            hub.Clients.Group(UserGroup(tenantId, userId)).SendAsync(nameof(IHubClient.OnPersonalNotificationReceived), payload);

        /// <summary>An incident event for every given user: the client then reloads the incident.</summary>
        public async Task Incident(NotificationType type, IncidentRecord incident, UserRecord actor, IEnumerable<Guid> recipients, string id = null)
        {
            var payload = Payload(type, new Dictionary<string, string>
            {
                ["id"] = id ?? Guid.NewGuid().ToString(),
                ["incidentId"] = incident.Id.ToString(CultureInfo.InvariantCulture),
                ["user"] = actor.DisplayName,
                ["userId"] = actor.Id.ToString(),
            });
            foreach (var userId in recipients.Where(u => u != actor.Id).Distinct())
            {
                await ToUser(incident.TenantId, userId, payload);
            }
        }

        /// <summary>Tells a user's own devices their presence (the client sets its local status from it).</summary>
        public Task Status(int tenantId, Guid userId, UserStatus? status) =>
            status.HasValue
                ? ToUser(tenantId, userId, Payload(NotificationType.UserStatus, new Dictionary<string, string>
                {
                    ["status"] = ((int)status.Value).ToString(CultureInfo.InvariantCulture)
                }))
                : Task.CompletedTask;
    }

    [Authorize]
    public class CommunicationHub : Hub, ISignallingHub, ICallHub, IUserStatusHub
    {
        private readonly HubState state;
        private readonly Store store;
        private readonly Notifier notifier;

        public CommunicationHub(HubState state, Store store, Notifier notifier)
        {
            this.state = state;
            this.store = store;
            this.notifier = notifier;
        }

        private HubConnectionInfo Me
        {
            get
            {
                lock (state.Lock)
                {
                    return state.Connections[Context.ConnectionId];
                }
            }
        }

        public override async Task OnConnectedAsync()
        {
            var http = Context.GetHttpContext();
            var userId = Guid.Parse(Context.User.FindFirst("sub").Value);
            var tenantId = Caller.TenantFrom(http);
            lock (store)
            {
                if (tenantId == null || store.User(userId)?.In(tenantId.Value) == null)
                {
                    throw new HubException("No tenant membership.");
                }
            }

            var info = new HubConnectionInfo { Id = Context.ConnectionId, UserId = userId, TenantId = tenantId.Value };
            // Offers are routed by the user id record; a client that never binds it still gets one.
            info.Records["RecordKeyUserId"] = JsonConvert.SerializeObject(userId.ToString());
            lock (state.Lock)
            {
                state.Connections[Context.ConnectionId] = info;
            }

            await Groups.AddToGroupAsync(Context.ConnectionId, Notifier.UserGroup(info.TenantId, userId));
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            HubConnectionInfo info;
            lock (state.Lock)
            {
                if (!state.Connections.Remove(Context.ConnectionId, out info))
                {
                    return;
                }
            }

            foreach (var channel in info.Channels.ToList())
            {
                await Leave(info, channel);
            }

            await base.OnDisconnectedAsync(exception);
        }

        public Task Bind(Tuple<string, string>[] records)
        {
            lock (state.Lock)
            {
                foreach (var record in records ?? Array.Empty<Tuple<string, string>>())
                {
                    Me.Records[record.Item1] = record.Item2;
                }
            }

            return Task.CompletedTask;
        }

        public Task Unbind(string[] keys)
        {
            lock (state.Lock)
            {
                foreach (var key in keys ?? Array.Empty<string>())
                {
                    Me.Records.Remove(key);
                }
            }

            return Task.CompletedTask;
        }

        public async Task Subscribe(string channelName)
        {
            var me = Me;
            List<string> others;
            Dictionary<string, string> records;
            lock (state.Lock)
            {
                var key = HubState.Key(me.TenantId, channelName);
                if (!state.Channels.TryGetValue(key, out var members))
                {
                    state.Channels[key] = members = new HashSet<string>();
                }

                // Subscribing again (after a reconnect) changes nothing and tells nobody.
                if (!members.Add(me.Id))
                {
                    return;
                }

                me.Channels.Add(channelName);
                others = members.Where(m => m != me.Id).ToList();
                records = new Dictionary<string, string>(me.Records);
                if (state.Calls.TryGetValue(key, out var call) && call.Active)
                {
                    call.Joined.Add(me.UserId);
                }
            }

            // Only the members already there are told: they make the offer to the newcomer.
            await Clients.Clients(others).SendAsync(nameof(IHubClient.OnRemoteClientSubscribed), me.Id, channelName, records);
        }

        public Task Unsubscribe(string channelName) => Leave(Me, channelName);

        public async Task Publish(string channelName, string payload, string tag)
        {
            var me = Me;
            List<string> members;
            Dictionary<string, string> records;
            lock (state.Lock)
            {
                members = state.Channels.TryGetValue(HubState.Key(me.TenantId, channelName), out var set) ? set.ToList() : new List<string>();
                records = new Dictionary<string, string>(me.Records);
            }

            await Clients.Clients(members).SendAsync(nameof(IHubClient.OnNotificationReceived), me.Id, channelName, payload, tag ?? string.Empty, records);
        }

        public Task PublishToUser(Guid userId, string payload) => notifier.ToUser(Me.TenantId, userId, payload);

        public async Task UpdateClientAwayStatus(bool isAway)
        {
            var me = Me;
            UserStatus? status;
            lock (state.Lock)
            {
                me.AutoAway = isAway;
                status = state.StatusOf(me.TenantId, me.UserId);
            }

            await notifier.Status(me.TenantId, me.UserId, status);
        }

        public async Task UpdateUserManualAwayStatus(bool isAway)
        {
            var me = Me;
            UserStatus? status;
            lock (state.Lock)
            {
                if (isAway)
                {
                    state.ManualAway.Add((me.TenantId, me.UserId));
                }
                else
                {
                    state.ManualAway.Remove((me.TenantId, me.UserId));
                }

                status = state.StatusOf(me.TenantId, me.UserId);
            }

            await notifier.Status(me.TenantId, me.UserId, status);
        }

        public Task<UserStatus> GetClientStatus()
        {
            var me = Me;
            lock (state.Lock)
            {
                return Task.FromResult(state.StatusOf(me.TenantId, me.UserId) ?? UserStatus.Available);
            }
        }

        public async Task HandoverCallModerator(string callChannel, Guid newModeratorId)
        {
            var me = Me;
            List<Guid> members;
            lock (state.Lock)
            {
                if (!state.Calls.TryGetValue(HubState.Key(me.TenantId, callChannel), out var call) || !call.Active)
                {
                    return;
                }

                call.Moderator = newModeratorId;
                members = MembersOf(me.TenantId, callChannel).Select(c => c.UserId).Distinct().ToList();
            }

            var payload = Notifier.Payload(NotificationType.CallAssignedModerator, new Dictionary<string, string>
            {
                ["userId"] = newModeratorId.ToString()
            });
            foreach (var userId in members)
            {
                await notifier.ToUser(me.TenantId, userId, payload);
            }
        }

        public Task<bool> IsCallOngoing(string callChannel)
        {
            var me = Me;
            lock (state.Lock)
            {
                return Task.FromResult(state.Calls.TryGetValue(HubState.Key(me.TenantId, callChannel), out var call) && call.Active);
            }
        }

        public Task<bool> CanAcceptCall(string callChannel)
        {
            var me = Me;
            var maxPerCall = MaxPerCall(me.TenantId);
            lock (state.Lock)
            {
                if (!state.Calls.TryGetValue(HubState.Key(me.TenantId, callChannel), out var call) || !call.Active)
                {
                    return Task.FromResult(false);
                }

                // Another device of this user already answered or declined.
                var joined = MembersOf(me.TenantId, callChannel).Select(c => c.UserId).Distinct().Count();
                var answered = call.Declined.Contains(me.UserId) || MembersOf(me.TenantId, callChannel).Any(c => c.UserId == me.UserId);
                return Task.FromResult(!answered && joined < maxPerCall);
            }
        }

        public Task<StartCallResult> StartCall(string callChannel)
        {
            var me = Me;
            var incident = IncidentOf(me.TenantId, callChannel);
            var maxPerCall = MaxPerCall(me.TenantId);
            List<Guid> invited;
            lock (store)
            {
                invited = incident?.Participants.Select(p => p.Id).Where(id => id != me.UserId).ToList() ?? new List<Guid>();
            }

            lock (state.Lock)
            {
                var key = HubState.Key(me.TenantId, callChannel);
                if (state.Calls.TryGetValue(key, out var running) && running.Active)
                {
                    return Task.FromResult(new StartCallResult { IsCallStarted = false });
                }

                var call = new CallRoom { Active = true, Caller = me.UserId, Moderator = me.UserId, Started = DateTime.UtcNow };
                call.Joined.Add(me.UserId);
                state.Calls[key] = call;
                var participants = invited.Take(Math.Max(0, maxPerCall - 1)).ToArray();
                return Task.FromResult(new StartCallResult { IsCallStarted = true, Participants = participants });
            }
        }

        public Task<bool> DeclineCall(string callChannel)
        {
            var me = Me;
            lock (state.Lock)
            {
                if (state.Calls.TryGetValue(HubState.Key(me.TenantId, callChannel), out var call))
                {
                    call.Declined.Add(me.UserId);
                }
            }

            return Task.FromResult(true);
        }

        /// <summary>No TURN server here: a STUN entry only (the client needs a non-empty list), valid for a day.</summary>
        public Task<IceServers> GetIceServers(string parameter) =>
            Task.FromResult(new IceServers
            {
                Urls = new List<string> { "stun:127.0.0.1:3478" },
                Username = string.Empty,
                Credential = string.Empty,
                Expiration = DateTime.UtcNow.AddDays(1),
            });

        private async Task Leave(HubConnectionInfo me, string channelName)
        {
            List<string> others;
            Dictionary<string, string> records;
            CallRoom endedCall = null;
            lock (state.Lock)
            {
                var key = HubState.Key(me.TenantId, channelName);
                me.Channels.Remove(channelName);
                if (!state.Channels.TryGetValue(key, out var members) || !members.Remove(me.Id))
                {
                    return;
                }

                others = members.ToList();
                records = new Dictionary<string, string>(me.Records);
                if (members.Count == 0)
                {
                    state.Channels.Remove(key);
                    endedCall = state.Calls.Remove(key, out var call) && call.Active ? call : null;
                }
            }

            await Clients.Clients(others).SendAsync(nameof(IHubClient.OnRemoteClientUnsubscribed), me.Id, channelName, records);

            var endedCallIncident = endedCall != null ? IncidentOf(me.TenantId, channelName) : null;
            if (endedCallIncident != null)
            {
                UserRecord actor;
                lock (store)
                {
                    store.Data.Messages.Add(new MessageRecord
                    {
                        Id = store.NextMessageId(),
                        IncidentId = endedCallIncident.Id,
                        Author = me.UserId,
                        Type = MessageType.CallEnded,
                        // The client shows the call's summary (caller, the others who joined, duration).
                        Content = JsonConvert.SerializeObject(new CallSummary
                        {
                            DurationInSeconds = (int)(DateTime.UtcNow - endedCall.Started).TotalSeconds,
                            Caller = endedCall.Caller,
                            Participants = endedCall.Joined.Where(id => id != endedCall.Caller).ToArray(),
                        }),
                        Created = DateTime.UtcNow,
                    });
                    endedCallIncident.LastUpdated = DateTime.UtcNow;
                    store.Save();
                    actor = store.User(me.UserId);
                }

                List<Guid> participants;
                lock (store)
                {
                    participants = endedCallIncident.Participants.Select(p => p.Id).ToList();
                }

                await notifier.Incident(NotificationType.IncidentCallEnded, endedCallIncident, actor, participants);
            }
        }

        private IEnumerable<HubConnectionInfo> MembersOf(int tenantId, string channel) =>
            state.Channels.TryGetValue(HubState.Key(tenantId, channel), out var members)
                ? members.Select(m => state.Connections.TryGetValue(m, out var c) ? c : null).Where(c => c != null)
                : Enumerable.Empty<HubConnectionInfo>();

        private int MaxPerCall(int tenantId)
        {
            lock (store)
            {
                return store.Tenant(tenantId)?.Configuration?.MaxParticipantsPerCall ?? int.MaxValue;
            }
        }

        /// <summary>The call room names its incident first ("{incidentId}/call"); other rooms have none.</summary>
        private IncidentRecord IncidentOf(int tenantId, string channel)
        {
            var digits = new string((channel ?? string.Empty).TakeWhile(char.IsDigit).ToArray());
            if (!long.TryParse(digits, out var incidentId))
            {
                return null;
            }

            lock (store)
            {
                return store.Data.Incidents.FirstOrDefault(i => i.Id == incidentId && i.TenantId == tenantId);
            }
        }
    }
}
