namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Service that is responsible for sending application to background
    /// and resuming the application from background
    /// </summary>
    public interface IBackgroundCallService
    {
        /// <summary>
        /// Sends the call to background.
        /// </summary>
        /// <param name="callerName">Caller name.</param>
        void SendCallToBackground(string callerName);

        /// <summary>
        /// Resumes the call from background.
        /// </summary>
        void ResumeFromBackground();

        /// <summary>
        /// Aquires the screen wake lock.
        /// </summary>
        void AquireScreenWakeLock();

        /// <summary>
        /// Releases the screen wake lock.
        /// </summary>
        void ReleaseScreenWakeLock();
    }
}
