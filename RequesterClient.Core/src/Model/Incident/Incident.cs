/*
 * Incident wraps an SDK incident object. Most of its properties read and write straight through to
 * that object, while status, last action, last message and the participant list live in local
 * fields. The SDK constructor converts the status, takes the first message as the last message for
 * the given user, collects participant ids, and derives LastAction from that user's read marker.
 * Participants are held both as a list and as a '|'-joined string, and SetParticipantIds keeps the
 * two in sync. IncidentFactory converts SDK lists. IncidentGroupExtensions sorts list-view items
 * into date groups, newest first, and moves one item when its LastUpdated changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using Remote.Sdk.Models;
using SQLite;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    /// <summary>
    /// Properties marked Ignore are excluded from sqlite-net table mapping. ParticipantIds is
    /// persisted only through ParticipantIdsBlobbed.
    /// </summary>
    public class Incident : SafeObservableObject, IStorableModel<long>, IEquatable<Incident>
    {
        /// <summary>
        /// Gives the incident an empty backing entity, so the entity-backed getters work before any
        /// value is assigned.
        /// </summary>
        public Incident()
        {
            entity = new Remote.Sdk.Models.Incident();
        }

        /// <summary>
        /// A null entity throws ArgumentNullException. If the entity has no Status, the status
        /// field keeps its enum default. If Participants is null, UpdateLastAction is not called
        /// and LastAction also keeps its default.
        /// </summary>
        public Incident(Remote.Sdk.Models.Incident entity, Guid userId)
        {
            this.entity = entity ?? throw new ArgumentNullException(nameof(entity));
            Id = entity.Id;
            if (entity.Status.HasValue)
            {
                Status = CastIncidentStatusSdkToClient(entity.Status.Value);
            }

            if (userId != Guid.Empty)
            {
                // Messages may be null. Only its first element is used, and only when a real user
                // id is given.
                LastMessage = entity.Messages?.Select(m => new MessageModel(m, userId, entity.Id)).FirstOrDefault();
            }

            if (entity.Participants != null)
            {
                SetParticipantIds(entity.Participants.Select(y => y.Id).ToList());
                // The fallback of 0 applies when the user is not among the participants or has no
                // read marker. It compares below any message Id above 0, which gives View.
                var lastMessageRead = this.entity.Participants.FirstOrDefault(p => p.Id == userId)?.LastMessageRead ?? 0;

                UpdateLastAction(lastMessageRead);
            }
        }

        /// <summary>
        /// The given list is stored as is, not copied. Later changes the caller makes to it would
        /// show in ParticipantIds but not in ParticipantIdsBlobbed.
        /// </summary>
        internal Incident(List<Guid> participantList) : this()
        {
            SetParticipantIds(participantList);
        }

        /// <summary>
        /// Does nothing for null, for itself, or for an incident with a different Id, so only
        /// another snapshot of the same incident is merged in. Brand, RealmId and
        /// Owner-cleared-to-empty raise no notification of their own. The final CopyFields
        /// notification covers those.
        /// </summary>
        public void CopyFields(Incident otherIncident)
        {
            if (otherIncident == null || ReferenceEquals(this, otherIncident) || Id != otherIncident.Id)
            {
                return;
            }

            // ToList gives this instance its own list, so the two incidents never share one list
            // object.
            SetParticipantIds(otherIncident.ParticipantIds.ToList());
            // Owner and Creator are assigned after the participant list because their setters
            // append their id to ParticipantIds when it is missing.
            Owner = otherIncident.Owner;
            Creator = otherIncident.Creator;
            LastUpdated = otherIncident.LastUpdated;
            // An incoming incident without a last message keeps the one already held.
            LastMessage = otherIncident.LastMessage ?? LastMessage;
            LastAction = otherIncident.LastAction;
            Status = otherIncident.Status;
            Title = otherIncident.Title;
            Description = otherIncident.Description;
            Brand = otherIncident.Brand;
            RealmId = otherIncident.RealmId;
            LastAction = otherIncident.LastAction;
            RaisePropertyChanged(nameof(CopyFields));
        }

        /// <summary>
        /// Reads and writes the entity directly and raises no change notification.
        /// </summary>
        public long Id
        {
            get => entity.Id;
            set => entity.Id = value;
        }

        public string Title
        {
            get => entity.Title;
            // Also raises DisplayTitle, which is built from Title. Changing Id does not refresh
            // DisplayTitle.
            set
            {
                if (entity.Title == value)
                {
                    return;
                }

                entity.Title = value;
                RaisePropertyChanged(nameof(Title));
                RaisePropertyChanged(nameof(DisplayTitle));
            }
        }

        [Ignore]
        public string DisplayTitle => string.Format(AppResources.NotificationIncidentTitleTemplate, Id, Title);

        public Guid? RealmId
        {
            get => entity.RealmId;
            set => entity.RealmId = value;
        }

        public string Description
        {
            get => entity.Description;
            set
            {
                if (entity.Description == value)
                {
                    return;
                }

                entity.Description = value;
                RaisePropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// IncidentGroupExtensions uses this value to choose a date group and the order within it.
        /// </summary>
        public DateTime LastUpdated
        {
            get => entity.LastUpdated;
            set
            {
                if (entity.LastUpdated == value)
                {
                    return;
                }

                entity.LastUpdated = value;
                RaisePropertyChanged(nameof(LastUpdated));
            }
        }

        /// <summary>
        /// Builds a one-line list preview from the last message. For text, it keeps what comes
        /// before the first newline, decodes five XML entities, and prefixes "← " for own messages
        /// or "→ " otherwise. Example: own content "a &amp;amp; b\nmore" gives "← a &amp; b".
        /// </summary>
        [Ignore]
        public string Info
        {
            get
            {
                if (lastMessage == null)
                {
                    return AppResources.NoIncidentMessage;
                }

                switch (lastMessage.Type)
                {
                    case MessageType.Text:
                        {
                            var breakLineIndex = lastMessage.Content.IndexOf("\n", StringComparison.Ordinal);
                            var text = breakLineIndex != -1
                                ? lastMessage.Content.Substring(0, breakLineIndex)
                                : lastMessage.Content;
                            text = text.Replace("&amp;", "&")
                                .Replace("&lt;", "<")
                                .Replace("&gt;", ">")
                                .Replace("&quot;", "\"")
                                .Replace("&apos;", "'");
                            return $"{(lastMessage.IsMine ? "← " : "→ ")}{text}";
                        }
                    case MessageType.File:
                        return lastMessage.IsMine
                            ? $"← {AppResources.IncidentInfoFileSent}"
                            : $"→ {AppResources.IncidentInfoFileReceived}";
                    case MessageType.ParticipantAdded:
                        return AppResources.ParticipantAddedIncidentInfo;
                    case MessageType.ParticipantRemoved:
                        return AppResources.ParticipantRemovedIncidentInfo;
                    case MessageType.Handover:
                        return AppResources.HandoverIncidentInfo;
                    case MessageType.CallEnded:
                        return AppResources.CallEndedIncidentInfo;
                    default:
                        return AppResources.NoIncidentMessage;
                }
            }
        }

        /// <summary>
        /// Set raises a notification only when the value changes. UpdateLastAction is the usual
        /// writer.
        /// </summary>
        public IncidentAction LastAction
        {
            get => lastAction;
            set => Set(ref lastAction, value);
        }

        /// <summary>
        /// Held in a field and taken from the entity only in the SDK constructor. Setting it does
        /// not write back to the wrapped entity.
        /// </summary>
        public IncidentStatus Status
        {
            get => status;
            set => Set(ref status, value);
        }

        public Guid Creator
        {
            get => entity.Creator;
            // Always writes and notifies, even when unchanged, and adds the creator to the
            // participants if absent.
            set
            {
                entity.Creator = value;
                AddParticipantId(value);
                RaisePropertyChanged(nameof(Creator));
            }
        }

        public Guid Owner
        {
            get => entity.Owner ?? Guid.Empty;
            // Guid.Empty clears the entity's Owner to null, so the getter returns Guid.Empty
            // again. This raises no notification and does not remove the previous owner from the
            // participants.
            set
            {
                if (value != Guid.Empty)
                {
                    entity.Owner = value;
                    AddParticipantId(value);
                    RaisePropertyChanged(nameof(Owner));
                }
                else
                {
                    entity.Owner = null;
                }
            }
        }

        /// <summary>
        /// A plain auto-property, not stored in the entity and raising no notification.
        /// </summary>
        public string Brand { get; set; }

        /// <summary>
        /// Exposes the current list read-only. Writes must go through the add, remove or blob
        /// members so the string form stays in sync.
        /// </summary>
        [Ignore]
        public IReadOnlyList<Guid> ParticipantIds => participantIds;

        /// <summary>
        /// Duplicates are ignored. A new list is built instead of changing the old one, so callers
        /// still holding the previous ParticipantIds reference keep its contents, and
        /// SetParticipantIds raises the dependent notifications.
        /// </summary>
        public void AddParticipantId(Guid participant)
        {
            if (ParticipantIds.Contains(participant))
            {
                return;
            }

            var list = ParticipantIds.ToList();
            list.Add(participant);
            SetParticipantIds(list);
        }

        /// <summary>
        /// Removing an id that is not present does nothing. Otherwise a new list without that id
        /// replaces the old one.
        /// </summary>
        public void RemoveParticipantId(Guid participant)
        {
            if (!ParticipantIds.Contains(participant))
            {
                return;
            }

            var list = ParticipantIds.ToList();
            list.Remove(participant);
            SetParticipantIds(list);
        }

        /// <summary>
        /// With no last message, the result is Default. Otherwise it is Reply when the read marker
        /// has reached the last message's Id, and View when it has not. Example: last message 42
        /// with marker 42 gives Reply, and with marker 41 gives View.
        /// </summary>
        public void UpdateLastAction(long lastReadMessageId)
        {
            if (LastMessage == null)
            {
                LastAction = IncidentAction.Default;
            }
            else
            {
                LastAction = lastReadMessageId >= LastMessage?.Id ? IncidentAction.Reply : IncidentAction.View;
            }
        }

        /// <summary>
        /// The only writer of both participant fields, so list and string never diverge.
        /// IncidentType is notified here because it depends on the list count. Two ids A and B
        /// produce the string "A|B".
        /// </summary>
        private void SetParticipantIds(List<Guid> newParticipantList)
        {
            participantIds = newParticipantList;
            participantIdsBlobbed = string.Join("|", newParticipantList);
            RaisePropertyChanged(nameof(IncidentType));
            RaisePropertyChanged(nameof(ParticipantIds));
            RaisePropertyChanged(nameof(ParticipantIdsBlobbed));
        }

        public string ParticipantIdsBlobbed
        {
            get => participantIdsBlobbed;
            // Null or empty gives an empty list. Otherwise each '|'-separated part goes through
            // Guid.Parse, which throws on a malformed part. The string is then rebuilt by
            // SetParticipantIds, so it ends up in Guid's default text format.
            set => SetParticipantIds(string.IsNullOrEmpty(value)
                ? new List<Guid>()
                : value.Split('|').Select(Guid.Parse).ToList());
        }

        /// <summary>
        /// Classified by participant count: 0 is None, 1 is Unassigned, 2 is OneToOne, and 3 or
        /// more is Group. A new incident whose only participant is its creator is Unassigned.
        /// </summary>
        public IncidentParticipantsType IncidentType
        {
            get
            {
                if (ParticipantIds == null || ParticipantIds.Count < 1)
                {
                    return IncidentParticipantsType.None;
                }

                switch (ParticipantIds.Count)
                {
                    case 1:
                        return IncidentParticipantsType.Unassigned;
                    case 2:
                        return IncidentParticipantsType.OneToOne;
                    default:
                        return IncidentParticipantsType.Group;
                }
            }
        }

        /// <summary>
        /// Not persisted. The setter always raises Info as well, because Info is computed from this
        /// message. LastAction is not recomputed here, so UpdateLastAction must be called
        /// separately.
        /// </summary>
        [Ignore]
        public MessageModel LastMessage
        {
            get => lastMessage;
            set
            {
                Set(ref lastMessage, value);
                RaisePropertyChanged(nameof(Info));
            }
        }

        /// <summary>
        /// Any SDK value other than the four listed maps to Unknown.
        /// </summary>
        public static IncidentStatus CastIncidentStatusSdkToClient(Remote.Sdk.Models.IncidentStatus sdkStatus)
        {
            switch (sdkStatus)
            {
                case Remote.Sdk.Models.IncidentStatus.Open:
                    return IncidentStatus.Open;
                case Remote.Sdk.Models.IncidentStatus.InProgress:
                    return IncidentStatus.InProgress;
                case Remote.Sdk.Models.IncidentStatus.Closed:
                    return IncidentStatus.Closed;
                case Remote.Sdk.Models.IncidentStatus.Archived:
                    return IncidentStatus.Archived;
                default:
                    return IncidentStatus.Unknown;
            }
        }

        /// <summary>
        /// Only InProgress and Closed map to their SDK counterparts. Every other client status,
        /// including Archived and Unknown, becomes Open.
        /// </summary>
        public static Remote.Sdk.Models.IncidentStatus CastIncidentStatusClientToSdk(IncidentStatus sdkStatus)
        {
            switch (sdkStatus)
            {
                case IncidentStatus.InProgress:
                    return Remote.Sdk.Models.IncidentStatus.InProgress;
                case IncidentStatus.Closed:
                    return Remote.Sdk.Models.IncidentStatus.Closed;
                default:
                    return Remote.Sdk.Models.IncidentStatus.Open;
            }
        }

        /// <summary>
        /// Participants are compared as sets in both directions, so [A, B] equals [B, A] regardless
        /// of order or repeated ids. LastMessage is not part of the comparison.
        /// </summary>
        public bool Equals(Incident other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Id == other.Id &&
                participantIds.All(other.participantIds.Contains) &&
                other.participantIds.All(participantIds.Contains) &&
                Owner == other.Owner &&
                Creator == other.Creator &&
                LastUpdated.Equals(other.LastUpdated) &&
                status == other.status &&
                Title == other.Title &&
                Description == other.Description &&
                Brand == other.Brand &&
                RealmId.Equals(other.RealmId) &&
                LastAction == other.LastAction;
        }

        /// <summary>
        /// The SDK object that most properties proxy into. It is never replaced after construction.
        /// </summary>
        private readonly Remote.Sdk.Models.Incident entity;
        private IncidentStatus status;
        private MessageModel lastMessage;
        private IncidentAction lastAction;
        /// <summary>
        /// Starts as an empty list with an empty string, which matches what SetParticipantIds would
        /// produce for no participants.
        /// </summary>
        private List<Guid> participantIds = new List<Guid>();
        private string participantIdsBlobbed = string.Empty;
    }


}

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public static class IncidentFactory
    {
        /// <summary>
        /// Null or empty input gives an empty list. Otherwise the Select is deferred, so each
        /// enumeration builds new Incident instances, and a null element throws from the
        /// constructor.
        /// </summary>
        public static IEnumerable<Incident> FromSdkList(Guid userId, ICollection<Remote.Sdk.Models.Incident> incidentsList)
        {
            return incidentsList == null || !incidentsList.Any()
                ? new List<Incident>(0)
                : incidentsList.Select(incident => new Incident(incident, userId));
        }
    }

    public static class IncidentGroupExtensions
    {
        /// <summary>
        /// Groups by the calendar date of LastUpdated, with dates and the items inside each group
        /// both in descending order. Example: items at day 3 09:00, day 3 15:00 and day 2 give [day
        /// 3: 15:00, 09:00] and then [day 2].
        /// </summary>
        public static ObservableCollection<DateGroup<IncidentListViewItem>> GroupByDate(this IEnumerable<IncidentListViewItem> incidents)
        {
            return new ObservableCollection<DateGroup<IncidentListViewItem>>(
                incidents
                    .GroupBy(msg => msg.Model.LastUpdated.Date)
                    .OrderByDescending(group => group.Key)
                    .Select(group => new DateGroup<IncidentListViewItem>(group.Key, group.OrderByDescending(x => x.Model.LastUpdated)))
            );
        }

        /// <summary>
        /// Re-places one item after its model changed. Any exception is swallowed, so a failure
        /// partway leaves the groups as far as they had been updated.
        /// </summary>
        public static void UpdateIncidentGroupPosition(this ObservableCollection<DateGroup<IncidentListViewItem>> incidentGroups, IncidentListViewItem updatedIncident)
        {
            try
            {
                if (incidentGroups == null || incidentGroups.Count == 0)
                {
                    return;
                }

                //Find the incident in the current date groups
                var currentIncident = incidentGroups.SelectMany(g => g).FirstOrDefault(i => i.Model.Id == updatedIncident.Model.Id);

                // An item already in the list is kept and given the new model, so that same object
                // is the one moved. Otherwise the passed item itself is placed.
                if (currentIncident != null)
                {
                    currentIncident.Model = updatedIncident.Model;
                }
                else
                {
                    currentIncident = updatedIncident;
                }
                
                //Get its new date label
                var groupLabel = GetDateGroupLabel(currentIncident.Model);
                //Get the group with the appropriate label; IF NONE EXISTS, CREATE ONE
                var newDateGroup = incidentGroups.FirstOrDefault(g => g.Title.Equals(groupLabel));
                // The group is looked up by comparing its Title with the label GetGroupLabel
                // produces, so both must come from the same label function.
                if (newDateGroup == null)
                {
                    //If the group was not found, create it and place it before the next oldest date group
                    newDateGroup = new DateGroup<IncidentListViewItem>(currentIncident.Model.LastUpdated.Date, new ObservableCollection<IncidentListViewItem>());
                    var newIndex = 0;
                    // Skips groups whose TimeLabel is later, to keep the groups newest first.
                    // Example: with groups [day 5, day 3], a new day 4 group goes in at index 1.
                    // Past the end, it is appended.
                    while (newIndex < incidentGroups.Count &&
                           incidentGroups[newIndex].TimeLabel > newDateGroup.TimeLabel)
                    {
                        newIndex++;
                    }

                    if (newIndex < incidentGroups.Count)
                    {
                        incidentGroups.Insert(newIndex, newDateGroup);
                    }
                    else
                    {
                        incidentGroups.Add(newDateGroup);
                    }
                }

                //Find the current group of this incident
                var oldDateGroup = incidentGroups.FirstOrDefault(g => g.Contains(currentIncident));
                //If it's the same group, move it to the correct place
                if (ReferenceEquals(newDateGroup, oldDateGroup))
                {
                    //This is the old incident (the one replaced)
                    var currentIncidentOldPos = oldDateGroup.IndexOf(currentIncident);

                    //This is the index of the current incident (after it was replaced)
                    var newIndex = 0;
                    // Stops at the first item not newer than the incident, and never goes beyond
                    // the last index, so Move always gets a valid target. Example: in [10:00, this
                    // item now at 11:00], index 0 is not newer, so it moves from 1 to 0.
                    for (; newIndex < oldDateGroup.Count - 1 && oldDateGroup[newIndex].Model.LastUpdated > currentIncident.Model.LastUpdated; newIndex++)
                    {
                    }

                    //Check if new index is equal to current index
                    if (currentIncidentOldPos != newIndex)
                    {
                        oldDateGroup.Move(currentIncidentOldPos, newIndex);
                    }

                    return;
                }

                //If it's not in the same group, remove it from the old group
                if (oldDateGroup != null)
                {
                    // When the item comes from another date group, it is taken out, and that group
                    // is dropped if it is left empty. The item then goes to index 0 of the new
                    // group without being compared to the others there.
                    _ = oldDateGroup.Remove(currentIncident);
                    if (!oldDateGroup.Any())
                    {
                        _ = incidentGroups.Remove(oldDateGroup);
                    }
                }

                //And place it in the top of the correct one
                newDateGroup.Insert(0, currentIncident);

                
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Labels are computed from the date part of LastUpdated only.
        /// </summary>
        public static string GetDateGroupLabel(this Incident incident)
        {
            return DateGroup<Incident>.GetGroupLabel(incident.LastUpdated.Date);
        }

    }
}
