/*
 * Enumerations for message kinds, incident status and type, and push notification services.
 */
namespace Remote.Sdk.Models
{
    /// <summary>
    /// Members take values from 0 in declaration order, so reordering them changes their integer
    /// form.
    /// </summary>
    public enum MessageType
    {
        Chat,
        File,
        ParticipantAdded,
        ParticipantRemoved,
        IncidentHandover,
        CallEnded,
        Text,
        Handover,
        UserInviteToCall,
        UserJoinedCall,
        UserLeftCall
    }

    public enum IncidentStatus
    {
        Open,
        InProgress,
        Closed,
        Archived
    }

    public enum IncidentType
    {
        Undefined,
        Unassigned,
        ForContact,
    }

    public enum PlatformNotificationServiceType
    {
        None,
        Wns,
        Apns,
        Gcm
    }
}
