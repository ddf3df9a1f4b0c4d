/*
 * Represents a push or data-message notification as a string dictionary with keys such as "type",
 * "id", "incidentId", "userId", "user" and "appGuid". The nested Factory builds notifications
 * either from parameters or from a received JSON payload. In the second case FromJsonDataPayload
 * deserializes the payload, and CreateNotificationFromData reads "type" and calls the matching
 * builder. UpdateOrigin then copies the received id, timestamp and appGuid over the values the
 * builder generated. The private constructor writes the numeric type into the dictionary and
 * derives IncidentId. It then fills Title, Message and NeedsDisplay. CurrentAppSessionId is
 * stamped into outgoing data, which lets OriginatesFromThisApp recognize notifications this app
 * sent itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using TeleService.Shared.Notifications;
using Newtonsoft.Json;
using static TeleService.Shared.Notifications.NotificationType;

namespace SelmeVex.TeleService.RequesterClient.Core.Notifications
{
    public sealed class RemoteNotification : SelmeVex.TeleService.RequesterClient.Core.Notifications.Notification
    {
        public const string DataKey = "data";

        /// <summary>
        /// Serves as a marker. The catch in UpdateMessageIfDisplayNeeded rethrows only the
        /// exception carrying this exact text and swallows every other failure.
        /// </summary>
        private const string ErrorMessage = "NotificationType not handled in UpdateMessageIfDisplayNeeded";
        /// <summary>
        /// The mutable store behind the read-only Data view. The wrapper does not copy it, so later
        /// writes by UpdateOrigin and UpdateOriginForSending show through Data and are included in
        /// the serialized payload.
        /// </summary>
        private readonly Dictionary<string, string> data;
        /// <summary>
        /// Generated once when the type is initialized, so it stays the same for every notification
        /// created in this run of the app.
        /// </summary>
        private static readonly string CurrentAppSessionId = Guid.NewGuid().ToString();

        /// <summary>
        /// Drives IsIncidentNotification, the guard in GetIncidentNotification and the default
        /// branch of CreateNotificationFromData. IncidentMessageRead is also in this list, but it
        /// has its own case earlier in that switch.
        /// </summary>
        internal static readonly List<NotificationType> IncidentNotificationTypes = new List<NotificationType>
        {
            IncidentNewMessage,
            IncidentNewFile,
            IncidentCreate,
            IncidentAccept,
            IncidentClose,
            IncidentReOpened,
            IncidentAddedUser,
            IncidentRemovedUser,
            IncidentHandover,
            IncidentCallEnded,
            IncidentMessageRead,
            IncidentMessageDeleted
        };

        /// <summary>
        /// CallMissed, the freeze requests and the video-permission types are not listed here, so
        /// IsCallNotification is false for them.
        /// </summary>
        internal static readonly List<NotificationType> CallNotificationTypes = new List<NotificationType>
        {
            CallRequest,
            CallDecline,
            CallAccept,
            CallAlreadyHandled,
            CallHangUp,
            CallLeave,
            CallAssignedModerator,
        };

        /// <summary>
        /// Set only by the constructor, which also writes its numeric value into the "type" entry.
        /// </summary>
        public NotificationType Type { get; private set; }
        public ReadOnlyDictionary<string, string> Data { get; }
        
        /// <summary>
        /// Returns null when the key is absent. The call builders generate a new GUID here, and
        /// received notifications keep the sender's id.
        /// </summary>
        public string Id
        {
            get { return ValueForKey("id"); }
        }

        public string IncidentMessageId
        {
            get { return ValueForKey("messageId"); }
        }

        /// <summary>
        /// Returns Guid.Empty when "userId" is missing or does not parse, for example on a
        /// deny-permission notification.
        /// </summary>
        public Guid UserId
        {
            get
            {
                Guid result;
                return Guid.TryParse(ValueForKey("userId"), out result) ? result : Guid.Empty;
            }
        }

        public string UserName
        {
            get { return ValueForKey("user"); }
        }

        public string AppSessionId
        {
            get { return ValueForKey("appGuid"); }
        }

        /// <summary>
        /// Received notifications keep the sender's appGuid, so this is true only for echoes of
        /// this app's own messages. When appGuid is absent the comparison is against null and gives
        /// false.
        /// </summary>
        public bool OriginatesFromThisApp => AppSessionId == CurrentAppSessionId;

        public bool IsIncidentNotification => IncidentNotificationTypes.Contains(Type);

        public bool IsCallNotification => CallNotificationTypes.Contains(Type);

        /// <summary>
        /// The constructor always sets "push", and other code in the assembly may overwrite it
        /// afterwards.
        /// </summary>
        internal string SourceChannel { get; set; }

        public static class Factory
        {
            /// <summary>
            /// Any failure returns null instead of throwing. That includes malformed JSON, a
            /// missing "type" or required key, values that fail to parse, and an unhandled type.
            /// The JSON literal null deserializes to a null dictionary and also gives null.
            /// </summary>
            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification FromJsonDataPayload(string jsonStringPayload)
            {
                try
                {
                    var dataDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonStringPayload);
                    return (dataDictionary != null)
                        ? CreateNotificationFromData(dataDictionary)
                        : null;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Call-type builders start from GetBaseCallNotificationData, so each result gets a
            /// fresh id and timestamp, this app's appGuid and the incident id, plus its own extra
            /// keys.
            /// </summary>
            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetAcceptCallNotification(long incidentId, Guid userId)
            {
                var data = GetBaseCallNotificationData(incidentId);
                data.Add("userId", userId.ToString());

                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallAccept, data);
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetDeclineCallNotification(long incidentId, Guid userId)
            {
                var data = GetBaseCallNotificationData(incidentId);
                data.Add("userId", userId.ToString());

                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallDecline, data);
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetLeaveCallNotification(long incidentId, Guid userId)
            {
                var data = GetBaseCallNotificationData(incidentId);
                data.Add("userId", userId.ToString());

                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallLeave, data);
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetStopCallNotification(long incidentId, bool isTimeout)
            {
                var data = GetBaseCallNotificationData(incidentId);
                // Stored as "True" or "False", which bool.Parse reads back in
                // CreateNotificationFromData.
                data.Add("isTimeout", isTimeout.ToString());

                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallHangUp, data);
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetCallAlreadyHandledNotification(long incidentId, string signallingClientId)
            {
                var data = GetBaseCallNotificationData(incidentId);
                // Lowercased so that values sent in different casing compare equal as strings. A
                // null id throws a NullReferenceException here.
                data.Add("signallingId", signallingClientId.ToLowerInvariant());

                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallAlreadyHandled, data);
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetInviteToCallNotification(long incidentId, string userDisplayName, Guid userId)
            {
                var data = GetBaseCallNotificationData(incidentId);
                data.Add("user", userDisplayName);
                data.Add("userId", userId.ToString());

                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallRequest, data);
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetMissedCallNotification(long incidentId, string userDisplayName, Guid userId)
            {
                var data = GetBaseCallNotificationData(incidentId);
                data.Add("user", userDisplayName);
                data.Add("userId", userId.ToString());
                // Without appGuid, OriginatesFromThisApp is false for this notification unless
                // UpdateOriginForSending is called later.
                data.Remove("appGuid");

                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallMissed, data);
            }

            /// <summary>
            /// This builder and the following ones that skip the base data carry no id, timestamp
            /// or incidentId, so their IncidentId is -1. Only the message-read builder adds an
            /// appGuid.
            /// </summary>
            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetModeratorAssignedNotification(Guid newModeratorId)
            {
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallAssignedModerator, new Dictionary<string, string>
                {
                    { "userId", newModeratorId.ToString() }
                });
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetFreezeImageRequestNotification(Guid userId)
            {
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallFreezeImageRequest, new Dictionary<string, string>
                {
                    { "userId", userId.ToString() }
                });
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetUnfreezeImageRequestNotification(Guid userId)
            {
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallUnfreezeImageRequest, new Dictionary<string, string>
                {
                    { "userId", userId.ToString() }
                });
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetUserStatusChangedNotification(string status)
            {
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(UserStatusChanged, new Dictionary<string, string>
                {
                    { "status", status }
                });
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetRequestCallStateNotification(Guid userId)
            {
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallStateRequest, new Dictionary<string, string>
                {
                    { "userId", userId.ToString() }
                });
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetRequestCallStateUpdateNotification(Guid userId)
            {
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallStateUpdateRequest, new Dictionary<string, string>
                {
                    { "userId", userId.ToString() }
                });
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetRequestVideoPermissionNotification(long incidentId, Guid userId)
            {
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallVideoPermissionRequest,
                    new Dictionary<string, string> { { "incidentId",incidentId.ToString() }, { "userId", userId.ToString() } });
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetAssignVideoPermissionNotification(Guid userId, string userName)
            {
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallVideoPermissionNotification,
                    new Dictionary<string, string> { { "userId", userId.ToString() }, { "user", userName } });
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetDenyVideoPermissionNotification()
            {
                // The data holds only "type", which the constructor adds. UserName is therefore
                // null when the deny-permission text is formatted.
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallVideoDenyPermissionNotification);
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetYieldVideoPermissionNotification(Guid userId)
            {
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(CallVideoYieldPermissionRequest, new Dictionary<string, string>
                {
                    { "userId", userId.ToString() }
                });
            }

            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetIncidentMessageReadNotification(long incidentId, long incidentMessageId, Guid userId)
            {
                // Uses this app's appGuid but no "id" or timestamp. When it is rebuilt from
                // received data, UpdateOrigin replaces or removes both the id and the appGuid to
                // match the incoming values.
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(IncidentMessageRead,
                    new Dictionary<string, string>
                    {
                        { "appGuid",CurrentAppSessionId },
                        { "userId", userId.ToString() },
                        { "messageId", incidentMessageId.ToString() },
                        { "incidentId", incidentId.ToString() }
                    });
            }


            /// <summary>
            /// Throws a plain Exception when the type is not an incident type or incidentId is null
            /// or empty. messageId and userDisplayName may be null and are stored as null values,
            /// while a null userId leaves the key out entirely.
            /// </summary>
            public static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification GetIncidentNotification(string messageId, string incidentId, string userId, string userDisplayName, NotificationType type)
            {
                if (!IncidentNotificationTypes.Contains(type))
                    throw new Exception("Type is not an incident notification type");


                if (string.IsNullOrEmpty(incidentId))
                    throw new Exception("Parameters id and name cannot be empty");
                
                var data = new Dictionary<string, string>
                {
                    { "incidentId", incidentId },
                    { "user", userDisplayName },
                    { "id", messageId }
                };

                if (userId != null)
                    data.Add("userId", userId);
                
                return new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(type, data);
            }

            /// <summary>
            /// Each explicit case parses its required keys. A missing key throws
            /// KeyNotFoundException and a bad number, GUID or bool throws FormatException, both of
            /// which reach the caller. Only the keys a builder adds, plus id, utcTimestamp and
            /// appGuid, survive the rebuild, and any other incoming key is dropped. For example, a
            /// CallAccept payload with incidentId "42", id "abc" and appGuid "X" first gets a new
            /// id and this app's appGuid from the builder. UpdateOrigin then restores "abc" and
            /// "X".
            /// </summary>
            internal static SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification CreateNotificationFromData(IReadOnlyDictionary<string, string> data)
            {
                RemoteNotification newNotification = null;
                var type = GetTypeFromDataDictionary(data);

                switch (type)
                {
                    case CallRequest:
                        newNotification = GetInviteToCallNotification(long.Parse(data["incidentId"]), data["user"], Guid.Parse(data["userId"]));
                        break;
                    case CallAccept:
                        newNotification = GetAcceptCallNotification(long.Parse(data["incidentId"]), Guid.Parse(data["userId"]));
                        break;
                    case CallDecline:
                        newNotification = GetDeclineCallNotification(long.Parse(data["incidentId"]), Guid.Parse(data["userId"]));
                        break;
                    case CallAlreadyHandled:
                        newNotification = GetCallAlreadyHandledNotification(long.Parse(data["incidentId"]), data["signallingId"]);
                        break;
                    case CallHangUp:
                        newNotification = GetStopCallNotification(long.Parse(data["incidentId"]), bool.Parse(data["isTimeout"]));
                        break;
                    case CallLeave:
                        newNotification = GetLeaveCallNotification(long.Parse(data["incidentId"]), Guid.Parse(data["userId"]));
                        break;
                    case CallMissed:
                        newNotification = GetMissedCallNotification(long.Parse(data["incidentId"]), data["user"], Guid.Parse(data["userId"]));
                        break;
                    case CallAssignedModerator:
                        newNotification = GetModeratorAssignedNotification(Guid.Parse(data["userId"]));
                        break;
                    case CallStateRequest:
                        newNotification = GetRequestCallStateNotification(Guid.Parse(data["userId"]));
                        break;
                    case CallStateUpdateRequest:
                        newNotification = GetRequestCallStateUpdateNotification(Guid.Parse(data["userId"]));
                        break;
                    case CallVideoPermissionRequest:
                        newNotification = GetRequestVideoPermissionNotification(long.Parse(data["incidentId"]), Guid.Parse(data["userId"]));
                        break;
                    case CallVideoPermissionNotification:
                        newNotification = GetAssignVideoPermissionNotification(Guid.Parse(data["userId"]), data["user"]);
                        break;
                    case CallVideoDenyPermissionNotification:
                        newNotification = GetDenyVideoPermissionNotification();
                        break;
                    case CallVideoYieldPermissionRequest:
                        newNotification = GetYieldVideoPermissionNotification(Guid.Parse(data["userId"]));
                        break;
                    case CallFreezeImageRequest:
                        newNotification = GetFreezeImageRequestNotification(Guid.Parse(data["userId"]));
                        break;
                    case CallUnfreezeImageRequest:
                        newNotification = GetUnfreezeImageRequestNotification(Guid.Parse(data["userId"]));
                        break;
                    case UserStatusChanged:
                        newNotification = GetUserStatusChangedNotification(data["status"]);
                        break;
                    case IncidentMessageRead:
                        newNotification = GetIncidentMessageReadNotification(long.Parse(data["incidentId"]), long.Parse(data["messageId"]), Guid.Parse(data["userId"]));
                        break;
                    default:
                        {
                            // The remaining incident types go through the validated incident
                            // builder, where userId is optional. BlankNotification produces an
                            // empty notification, and every other type throws, which makes
                            // FromJsonDataPayload return null.
                            if (IncidentNotificationTypes.Contains(type))
                            {
                                string userId;
                                newNotification = GetIncidentNotification(data["id"], data["incidentId"],
                                    data.TryGetValue("userId", out userId) ? userId : null, data["user"], type);
                            }
                            else if (type != BlankNotification)
                            {
                                throw new Exception("RemoteNotificationType " + type + " unknown / not handled during Notification Creation from data");
                            }
                            else
                            {
                                newNotification = new SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification(BlankNotification);
                            }
                            break;
                        }
                }

                UpdateOrigin(newNotification, data);

                return newNotification;
            }

            /// <summary>
            /// The id and appGuid end up matching the incoming data exactly: they are copied when
            /// present and removed when absent. The timestamp is only copied, so a builder's fresh
            /// timestamp stays when the incoming data has none.
            /// </summary>
            private static void UpdateOrigin(SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification newNotification, IReadOnlyDictionary<string, string> oldNotificationData)
            {
                if (oldNotificationData == null || newNotification == null)
                    return;

                string id;

                if (oldNotificationData.TryGetValue("id", out id))
                    newNotification.data["id"] = id;
                else
                {
                    newNotification.data.Remove("id");
                }

                string oldTimestamp;
                if (oldNotificationData.TryGetValue("utcTimestamp", out oldTimestamp))
                    newNotification.data["utcTimestamp"] = oldTimestamp;

                string oldAppGuid;
                if (oldNotificationData.TryGetValue("appGuid", out oldAppGuid))
                    newNotification.data["appGuid"] = oldAppGuid;
                else
                {
                    newNotification.data.Remove("appGuid");
                }
            }

            /// <summary>
            /// The timestamp uses invariant-culture formatting so that its text does not depend on
            /// the device locale.
            /// </summary>
            private static Dictionary<string, string> GetBaseCallNotificationData(long incidentId)
            {
                return new Dictionary<string, string>
                {
                    {"utcTimestamp", DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture)},
                    {"id", Guid.NewGuid().ToString()},
                    {"appGuid", CurrentAppSessionId},
                    {"incidentId", incidentId.ToString()}
                };
            }

            /// <summary>
            /// Enum.TryParse accepts either the enum name or its numeric string, and the
            /// constructor writes the numeric form. A missing or unparsable type throws, and an
            /// unused number reaches the default branch and throws there.
            /// </summary>
            private static NotificationType GetTypeFromDataDictionary(IReadOnlyDictionary<string, string> data)
            {
                NotificationType type;
                if (data.ContainsKey("type") && Enum.TryParse(data["type"], out type))
                {
                    return type;
                }
                    
                throw new Exception("Type cannot be unknown!");
            }
        }

        /// <summary>
        /// Keeps the passed dictionary itself as its store and overwrites any existing "type" entry
        /// with the numeric form of Type. The store and Data must be set before IncidentId and
        /// UpdateMessageIfDisplayNeeded run, because both read values through ValueForKey. A
        /// missing or non-numeric incidentId gives -1. A type that UpdateMessageIfDisplayNeeded
        /// does not handle makes this constructor throw.
        /// </summary>
        private RemoteNotification(NotificationType type, Dictionary<string, string> data = null, int duration = 3000, Func<System.Threading.Tasks.Task> tapAction = null)
        {
            Type = type;
            this.data = data ?? new Dictionary<string, string>();

            this.data["type"] = $"{Type:D}";
            Data = new ReadOnlyDictionary<string, string>(this.data);

            long incidentId;
            IncidentId = long.TryParse(ValueForKey("incidentId"), out incidentId) ? incidentId : -1L;
            Title = string.Empty;
            Message = string.Empty;

            UpdateMessageIfDisplayNeeded();

            Duration = duration;
            TapAction = tapAction;

            SourceChannel = "push";
        }

        /// <summary>
        /// Writes the same keys that FromJsonDataPayload reads, so a payload can be sent and parsed
        /// back into an equivalent notification.
        /// </summary>
        public string ToJsonDataPayload()
        {
            return JsonConvert.SerializeObject(Data);
        }

        /// <summary>
        /// Replaces any received appGuid with this app's id, including one removed for missed
        /// calls, so the echo of this message is recognized as this app's own.
        /// </summary>
        public void UpdateOriginForSending()
        {
            data["appGuid"] = CurrentAppSessionId;
        }

        public override string ToString()
        {
            return $"[Type: '{Type}' Title: '{Title}' Message: '{Message}' IncidentId #'{IncidentId}' Id: '{Id}' UserId: '{UserId}' IsFromApp: '{OriginatesFromThisApp}' Source: '{SourceChannel}']";
        }

        /// <summary>
        /// Two different remote notifications of the same type compare as 0. Local notifications
        /// are shifted by 1000, so a remote type of 5 against a local type of 2 compares 5 with
        /// 1002 and gives a negative result. Any other kind of notification makes this one sort
        /// after it.
        /// </summary>
        public override int CompareTo(SelmeVex.TeleService.RequesterClient.Core.Notifications.Notification other)
        {
            var remoteNotification = other as SelmeVex.TeleService.RequesterClient.Core.Notifications.RemoteNotification;

            if (remoteNotification != null)
            {
                return ReferenceEquals(this, remoteNotification) ? 0 : Type.CompareTo(remoteNotification.Type);
            }

            var localNotification = other as SelmeVex.TeleService.RequesterClient.Core.Notifications.LocalAppNotification;

            if (localNotification != null)
            {
                return ((int)Type).CompareTo((int)localNotification.Type + 1000);
            }

            return 1;
        }

        /// <summary>
        /// Returns null for a missing key and also for a key stored with a null value.
        /// </summary>
        private string ValueForKey(string key)
        {
            if (Data == null || !Data.ContainsKey(key))
                return null;

            return Data[key];
        }

        /// <summary>
        /// Silent types set NeedsDisplay to false and leave Title and Message empty. A missed call
        /// gets a fixed title and the caller's name. The other handled types format a resource
        /// string with UserName. An unhandled type escapes to the constructor, and any other
        /// exception only turns NeedsDisplay off.
        /// </summary>
        private void UpdateMessageIfDisplayNeeded()
        {
            try
            {
                string format;

                switch (Type)
                {
                    case BlankNotification:
                    case CallRequest:
                    case CallAccept:
                    case CallDecline:
                    case CallAlreadyHandled:
                    case CallHangUp:
                    case UserStatusChanged:
                    case CallLeave:
                    case CallAssignedModerator:
                    case CallFreezeImageRequest:
                    case CallUnfreezeImageRequest:
                    case CallStateRequest:
                    case CallStateUpdateRequest:
                    case CallVideoPermissionRequest:
                    case CallVideoPermissionNotification:
                    case CallVideoYieldPermissionRequest:
                    case IncidentMessageRead:
                    case IncidentMessageDeleted:
                        NeedsDisplay = false;
                        return;
                    case CallMissed:
                        Title = AppResources.MissedCall;
                        Message = UserName ?? AppResources.UnknownCaller;
                        NeedsDisplay = true;
                        return;
                    case IncidentNewMessage:
                        format = AppResources.NotificationIncidentNewMessage;
                        break;
                    case IncidentNewFile:
                        format = AppResources.NotificationIncidentNewFile;
                        break;
                    case IncidentCreate:
                        format = AppResources.NotificationIncidentCreate;
                        break;
                    case IncidentAccept:
                        format = AppResources.NotificationIncidentAccept;
                        break;
                    case IncidentClose:
                        format = AppResources.NotificationIncidentClose;
                        break;
                    case IncidentReOpened:
                        format = AppResources.NotificationIncidentReOpened;
                        break;
                    case IncidentAddedUser:
                        format = AppResources.NotificationIncidentAddedUser;
                        break;
                    case IncidentRemovedUser:
                        format = AppResources.NotificationIncidentRemovedUser;
                        break;
                    case IncidentHandover:
                        format = AppResources.NotificationIncidentHandover;
                        break;
                    case IncidentCallEnded:
                        format = AppResources.CallEndedSystemMessage;
                        break;
                    case CallVideoDenyPermissionNotification:
                        format = AppResources.DenyVideoPermissionNotificationText;
                        break;
                    default:
                        throw new Exception(ErrorMessage);
                }

                // An incident id of 42 gives the title "#42". Without an incident id the title
                // stays empty.
                if (IncidentId >= 0)
                    Title = $"#{IncidentId}";

                // A null UserName is inserted as an empty string. A resource string with an
                // invalid format throws FormatException, which the catch below turns into
                // NeedsDisplay being false.
                Message = string.Format(format, UserName) ?? "";
                NeedsDisplay = true;
            }
            catch (Exception ex)
            {
                if (ex.Message == ErrorMessage)
                    throw;

                NeedsDisplay = false;
            }
        }
    }
}
