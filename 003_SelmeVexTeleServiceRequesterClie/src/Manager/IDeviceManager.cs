using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Manager
{
    /// <summary>
    /// Indicated the type of device
    /// </summary>
    public interface IDeviceManager
    {
        /// <summary>
        /// Device form factor and platform flags, plus main thread dispatch and URL opening.
        /// </summary>
        bool IsDesktop { get; }

        bool IsTablet { get; }

        bool IsPhone { get; }

        bool IsIOS { get; }

        bool IsAndroid { get; }

        bool IsUWP { get; }

        bool IsGlass { get; }

        bool IsInForeground { get; }

        bool SupportsPushNotifications { get; }

        /// <summary>
        /// Runs the action on the UI thread.
        /// </summary>
        void InvokeOnMainThread(Action action);

        void OpenUrl(string url);
    }
}
