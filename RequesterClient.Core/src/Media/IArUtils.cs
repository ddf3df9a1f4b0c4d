namespace SelmeVex.TeleService.RequesterClient.Core.Media
{

    /// <summary>
    /// Provides a way to check whether or not the device is ARKit/ARCore capable
    /// </summary>
    public interface IArUtils
    {
        /// <summary>
        /// True when AR can run on this device.
        /// </summary>
        bool IsArSupported { get; }
    }
}
