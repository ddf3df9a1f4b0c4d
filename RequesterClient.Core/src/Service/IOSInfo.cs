namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Interface for request operation system informations
    /// </summary>
    public interface IOSInfo
    {
        /// <summary>
        /// Raw OS version string. Use IsVersionOrNewer for comparisons instead of parsing it.
        /// </summary>
        string Version { get; }
        /// <summary>
        /// True when the OS is at least major.minor.
        /// </summary>
        bool IsVersionOrNewer(int major, int minor);
    }
}
