/*
 * Declares AR session tracking states; the last four names are aliases that reuse the numbers of
 * earlier members.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    /// <summary>
    /// Tracking state of the AR session.
    /// </summary>
    public enum ArTrackingState
    {
        Stopped,
        Initializing,
        Tracking,
        ReInitializing,
        Complete,
        PoorConditions,
        Unknown,
        /// <summary>
        /// Scanning equals Initializing (1), so a switch cannot list both as separate cases.
        /// </summary>
        Scanning = Initializing,
        Ready = Tracking,
        Occluded = ReInitializing,
        NotTracking = Stopped
    }
}
