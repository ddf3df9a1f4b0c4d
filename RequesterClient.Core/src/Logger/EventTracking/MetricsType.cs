namespace SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking
{
    /// <summary>
    /// JoinTime is pinned to 13, so ConnectionError stays 13 too; members after it continue at 14.
    /// </summary>
    public enum MetricsType
    {
        ApplicationStartupTime,
        CallInitializationTime,
        CallDuration,
        Environment,
        AppName,
        Platform,
        OSVersion,
        Device,
        FreezeCount,
        FrontCameraSwitchCount,
        AnnotationsOnCount,
        RearCameraSwitchCount,
        ConnectionTime,

        /// <summary>
        /// The reason why the connection failed, e.g. "FAILED"
        /// </summary>
        ConnectionError,
        /// <summary>
        /// Pinned to 13, the same number ConnectionError gets, so the two share a value.
        /// </summary>
        JoinTime = 13,

        /// <summary>
        /// The reason why the join failed, e.g. "USER_DECLINED" or "NOT_MEMBER"
        /// </summary>
        JoinError,
        ConferenceMediaError,
        ConferenceConnectionError,
        ConferenceSignallingError,
        ConferenceUnknownError,
        ConferenceErrorType,
        PushRegistrationError,
        PushRegistrationTokenMissing,
        PointerAnnotationsOnCount,
        LineAnnotationsOnCount,
        IceLinkError,
        Loading,
        MissedCall,
        VideoError
    }
}
