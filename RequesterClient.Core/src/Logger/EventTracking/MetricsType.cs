namespace SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking
{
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
        JoinTime,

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
