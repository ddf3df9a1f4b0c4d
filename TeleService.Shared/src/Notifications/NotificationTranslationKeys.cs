/*
 * Maps notification types to localization key strings, each equal to its constant's name.
 * GetLocalizationKey extends NotificationType and looks the type up in a fixed dictionary,
 * returning null for any type without an entry.
 */
using System.Collections.Generic;

namespace TeleService.Shared.Notifications
{
    /// <summary>
    /// Contains all the values used for translation keys on the platform
    /// </summary>
    public static class NotificationTranslationKeys
    {
        /// <summary>
        /// This key has no entry in the mapping, so GetLocalizationKey never returns it.
        /// </summary>
        public const string NotificationIncidentTitleTemplate = "NotificationIncidentTitleTemplate";
        public const string NotificationIncidentAccept = "NotificationIncidentAccept";
        public const string NotificationIncidentClose = "NotificationIncidentClose";
        public const string NotificationIncidentCreate = "NotificationIncidentCreate";
        public const string NotificationIncidentNewFile = "NotificationIncidentNewFile";
        public const string NotificationIncidentNewMessage = "NotificationIncidentNewMessage";
        public const string NotificationIncidentAddedUser = "NotificationIncidentAddedUser";
        public const string NotificationIncidentRemovedUser = "NotificationIncidentRemovedUser";
        public const string NotificationIncidentHandover = "NotificationIncidentHandover";

        /// <summary>
        /// Eight types have keys; all others, such as ReOpenIncident, CallSummary or any call type,
        /// yield null. Aliases share their member's number, so ChatMessage finds the NewMessage
        /// key.
        /// </summary>
        private static Dictionary<NotificationType, string> LocalizationKeyMapping = new Dictionary<NotificationType, string>()
        {
            {NotificationType.AcceptIncident, NotificationIncidentAccept},
            {NotificationType.CloseIncident, NotificationIncidentClose},
            {NotificationType.CreateIncident, NotificationIncidentCreate},
            {NotificationType.NewFile, NotificationIncidentNewFile},
            {NotificationType.NewMessage, NotificationIncidentNewMessage},
            {NotificationType.ParticipantAdded, NotificationIncidentAddedUser},
            {NotificationType.ParticipantRemoved, NotificationIncidentRemovedUser},
            {NotificationType.HandoverIncident, NotificationIncidentHandover}
        };

        public static string GetLocalizationKey(this NotificationType notificationType)
        {
            if (LocalizationKeyMapping.TryGetValue(notificationType, out string key))
            {
                return key;
            }

            // Callers must handle null, for example for NotificationType.MissedCall.
            return null;
        }
    }
}
