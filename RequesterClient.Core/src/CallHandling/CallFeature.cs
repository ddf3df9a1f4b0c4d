namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling
{
    /// <summary>
    /// Call features that depend on the call protocol. Each value is the lowest call protocol
    /// version that supports the feature (see CallProtocolVersion.IsEnabledForVersion); version 1
    /// is the original protocol without them.
    /// </summary>
    public enum CallFeature
    {
        /// <summary>
        /// Asking the moderator for the main view before the local camera is streamed.
        /// </summary>
        MainViewPermission = 2,

        /// <summary>
        /// Freezing the local stream or, as moderator, a remote one.
        /// </summary>
        FreezeStream = 2,

        /// <summary>
        /// Sharing the screen instead of the camera.
        /// </summary>
        ScreenShare = 2
    }
}
