using System;
using System.Threading.Tasks;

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

        /// <summary>
        /// Runs the action on the UI thread; the task completes once it has run.
        /// </summary>
        Task InvokeOnMainThreadAsync(Action action);

        /// <summary>
        /// Runs the function on the UI thread; the task completes with the function's task.
        /// </summary>
        Task InvokeOnMainThreadAsync(Func<Task> function);

        void OpenUrl(string url);
    }
}
