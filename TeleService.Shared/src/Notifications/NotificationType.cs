/*
 * Defines the notification type numbers sent on the wire, in ranges: incident events 3 to 12, user
 * status 50, call control 100 to 109, call state and video permission 200 to 213, and incident
 * messages 300 and 301. Later members are aliases that reuse an earlier number under the names
 * clients and the Android head use, plus four client-only numbers. Because aliases share values,
 * turning a number back into a name may yield any of the names holding it, and a switch cannot
 * list two such names as separate cases.
 */
namespace TeleService.Shared.Notifications
{
    /// <summary>
    /// Type of a notification message.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// None.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Numbers 1 and 2 are left unassigned.
        /// </summary>
        NewMessage = 3,
        NewFile = 4,
        CreateIncident = 5,
        AcceptIncident = 6,
        CloseIncident = 7,
        ReOpenIncident = 8,
        ParticipantAdded = 9,
        ParticipantRemoved = 10,
        HandoverIncident = 11,
        CallSummary = 12,

        UserStatusChanged = 50,

        InviteToCall = 100,
        DeclineCall = 101,
        AcceptCall = 102,
        CallAlreadyHandled = 103,
        StopCall = 104,
        MissedCall = 105, //it is expected to be received only by the caller
        LeaveCall = 106,
        ModeratorAssigned = 107,
        FreezeImageRequest = 108,
        UnfreezeImageRequest = 109,

        RequestCallState = 200,
        RequestCallStateUpdate = 201,
        RequestVideoPermission = 210,
        AssignVideoPermission = 211,
        DenyVideoPermission = 212,
        YieldVideoPermission = 213,

        IncidentMessageRead = 300,

        /// <summary>
        /// ArchiveIncident takes 301, right after IncidentMessageRead; the client-only
        /// IncidentMessageDeleted continues at 302.
        /// </summary>
        ArchiveIncident = 301,

        // The names the client parses: each shares the wire number of the member it stands for.
        BlankNotification = Unknown,
        IncidentNewMessage = NewMessage,
        IncidentNewFile = NewFile,
        IncidentCreate = CreateIncident,
        IncidentAccept = AcceptIncident,
        IncidentClose = CloseIncident,
        IncidentReOpened = ReOpenIncident,
        IncidentAddedUser = ParticipantAdded,
        IncidentRemovedUser = ParticipantRemoved,
        IncidentHandover = HandoverIncident,
        IncidentCallEnded = CallSummary,
        UserStatus = UserStatusChanged,
        CallRequest = InviteToCall,
        CallDecline = DeclineCall,
        CallAccept = AcceptCall,
        CallHangUp = StopCall,
        CallMissed = MissedCall,
        CallLeave = LeaveCall,
        CallAssignedModerator = ModeratorAssigned,
        /// <summary>
        /// CallAssignedModerator and CallModeratorChanged both equal 107, so a receiver cannot tell
        /// them apart.
        /// </summary>
        CallModeratorChanged = ModeratorAssigned,
        CallFreezeImageRequest = FreezeImageRequest,
        CallUnfreezeImageRequest = UnfreezeImageRequest,
        CallStateRequest = RequestCallState,
        CallStateUpdateRequest = RequestCallStateUpdate,
        CallVideoPermissionRequest = RequestVideoPermission,
        /// <summary>
        /// Video permission values have two client spellings each, e.g. VideoPermissionRequest and
        /// CallVideoPermissionRequest are both 210.
        /// </summary>
        VideoPermissionRequest = RequestVideoPermission,
        CallVideoPermissionNotification = AssignVideoPermission,
        VideoPermissionAssign = AssignVideoPermission,
        CallVideoDenyPermissionNotification = DenyVideoPermission,
        VideoPermissionDeny = DenyVideoPermission,
        CallVideoYieldPermissionRequest = YieldVideoPermission,
        VideoPermissionYield = YieldVideoPermission,

        // Client names with no counterpart above.
        CallViewPermission = 214,
        /// <summary>
        /// 214 and 215 extend the video permission range past 213; 220 stands alone.
        /// </summary>
        AssignCallViewPermission = 215,
        PointData = 220,
        IncidentMessageDeleted = 302,

        // The names the Android head uses for its system notifications.
        CallInvitation = InviteToCall,
        /// <summary>
        /// CallInvitation and IncomingGroupCall are both 100.
        /// </summary>
        IncomingGroupCall = InviteToCall,
        MissedCallInvitations = MissedCall,
        CallCanceled = StopCall,
        /// <summary>
        /// CallClosed maps to CallAlreadyHandled, 103, not to StopCall, 104.
        /// </summary>
        CallClosed = CallAlreadyHandled,
        ChatClosed = CloseIncident,
        ChatMessage = NewMessage,
        ChatFileMessage = NewFile,
        IncidentCreated = CreateIncident,
        /// <summary>
        /// IncidentUpdated equals AcceptIncident, 6.
        /// </summary>
        IncidentUpdated = AcceptIncident,
        IncidentReopened = ReOpenIncident,
        /// <summary>
        /// ChatClosed and IncidentClosed both equal CloseIncident, 7.
        /// </summary>
        IncidentClosed = CloseIncident
    }
}
