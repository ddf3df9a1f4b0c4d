/*
 * Names tracked app events, which ILogger.LogEvent records with optional string properties or a
 * single MetricsType value.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking
{
    public enum EventType
    {
        ApplicationStartup,
        CallInitialization,
        SuccessfulCall,
        FailedCall,
        CancelledCall,
        CallTimeout,
        CallDuration,
        VideoCall,
        AudioCall,
        CallMuted,
        CallUnmuted,
        VideoFreezed,
        SwitchToFrontCamera,
        SwitchToRearCamera,
        AnnotationsOn,
        LoudspeakerOn,
        LoudspeakerOff,
        ConnectionSuccess,
        ConnectionFailed,
        JoinSuccess,
        JoinFailed,
        /// <summary>
        /// Fixed at 22, so no member has value 21 after JoinFailed (20), and ConferenceError
        /// continues at 23; adding members above this one can make them collide with it.
        /// </summary>
        ConnectionTimeOut = 22,
        ConferenceError,
        PushRegistrationFailed,
        ScreenSharingConnectionError,
        AudioOnlyCall,
        MicrophoneMuted,
        MicrophoneUnmuted,
        AppStartElapsedTime,
        ApiError,
        StartControllerOrInput
    }
}
