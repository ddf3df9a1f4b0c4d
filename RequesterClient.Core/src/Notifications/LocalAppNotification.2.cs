namespace SelmeVex.TeleService.RequesterClient.Core.Notifications
{
    /// <summary>
    /// Numeric values are kept explicit and have gaps, so stored or transmitted values stay stable;
    /// never renumber existing members.
    /// </summary>
    public enum LocalAppNotificationType
    {
        Default = 0, // Data-only notice, contains plain text message - to be shown on top.
        ReadOnlyIncident = 1, // Data-only notice, displays CTA to open an incident with an optional custom message.
        System = 2, // Notification/Banner - visible till it dismisses itself, also should display a striking-out clock icon.
        ModeratorAssigned = 3,
        InviteToCall = 4,
        /// <summary>
        /// Kept only so that older senders' value 10 still maps to a known member.
        /// </summary>
        WaitForVideoPermission = 10, // obsolete. not needed anymore
        VideoPermissionRequest = 11, // obsolete. not needed anymore
        CallVersionCompatibility = 12, // information to user about new call protocol
        FreezeImageRequest = 13, // issuer=helper When the helper sends this, Requester wants to freeze the
                                 // image, while emergency Requester should not freeze the
                                 // image
        UnfreezeImageRequest = 14, // When sent, Requester wants to unfreeze image
        /// <summary>
        /// Sits apart at 100, outside the numbered notice range above.
        /// </summary>
        ActiveCall = 100, // activecall
        LostInternetConnection,
        BackendConnectionLost,
        ServerLogout,
        NotificationOpenSettings,
        IncomingCallInBackground,
        JoinedConferenceInBackground,
        RejectIncident,
    }

    public enum NotificationAlertType
    {
        Call,
        Push,
    }
}
