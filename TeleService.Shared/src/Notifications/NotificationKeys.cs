/*
 * Gives senders and readers of notification payloads the same JSON field names to look up.
 */
namespace TeleService.Shared.Notifications
{
    /// <summary>
    /// Common values used for sending and receiving the notification payload
    /// </summary>
    public static class NotificationKeys
    {
        public const string KeyPathUserId = "userId";
        public const string KeyPathSessionId = "sessionId";
        public const string KeyPathType = "type";
        /// <summary>
        /// KeyPathUserName reads the field "user", not "userName".
        /// </summary>
        public const string KeyPathUserName = "user";
        public const string KeyPathId = "id";
        public const string KeyPathMessageId = "messageId";
        public const string KeyPathMessage = "message";
        public const string KeyPathIncidentId = "incidentId";
        public const string KeyPathIncidentTitle = "incidentTitle";
        public const string KeyPathAppGuid = "appGuid";
        public const string KeyPathSignallingId = "signallingId";
        public const string KeyPathUtcTimestamp = "utcTimestamp";
        /// <summary>
        /// The user status goes under the short key "status".
        /// </summary>
        public const string KeyPathUserStatus = "status";
        public const string KeyPathIsTimeout = "isTimeout";
        /// <summary>
        /// The badge value is read from "badgeCount", so payloads must use that spelling.
        /// </summary>
        public const string KeyPathBadgeValue = "badgeCount";
    }
}
