/*
 * Base device manager for the Forms app. The device class comes from the Xamarin.Forms idiom, and
 * the platform flags are left to subclasses. Main-thread dispatch falls back to running the work
 * directly on the calling thread while Xamarin.Forms is not yet initialized. Initialization is
 * probed by touching Device.PlatformServices, and a positive answer is cached in a static flag
 * shared by all instances.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using SelmeVex.TeleService.RequesterClient.Core.Manager;

namespace SelmeVex.TeleService.RequesterClient.Forms.Helpers
{
    public abstract class FormsDeviceManager : IDeviceManager
    {
        /// <summary>
        /// Static, so once Xamarin.Forms has been seen as initialized, no instance probes again.
        /// The flag is never reset to false.
        /// </summary>
        private static bool isInitialized;

        public bool IsDesktop => Device.Idiom == TargetIdiom.Desktop;

        public bool IsTablet => Device.Idiom == TargetIdiom.Tablet;

        public bool IsPhone => Device.Idiom == TargetIdiom.Phone;

        /// <summary>
        /// Glass devices are never reported, whatever the platform.
        /// </summary>
        public bool IsGlass => false;

        /// <summary>
        /// Reads the App's own foreground state.
        /// </summary>
        public bool IsInForeground => App.IsInForeground;

        public abstract bool IsIOS { get; }

        public abstract bool IsAndroid { get; }

        public abstract bool IsUWP { get; }

        /// <summary>
        /// Push notifications are reported as supported on every platform.
        /// </summary>
        public bool SupportsPushNotifications => true;

        /// <summary>
        /// Once Xamarin.Forms is initialized, the action is queued and this returns before it runs.
        /// Before that, it runs synchronously on the caller's thread.
        /// </summary>
        public void InvokeOnMainThread(Action action)
        {
            if (CheckIfXamarinFormsIsInitialized())
            {
                Device.BeginInvokeOnMainThread(action);
            }
            else
            {
                action?.Invoke();
            }
        }

        /// <summary>
        /// Until Xamarin.Forms can be reached, the action runs on the calling thread.
        /// </summary>
        public Task InvokeOnMainThreadAsync(Action action)
        {
            if (CheckIfXamarinFormsIsInitialized())
            {
                return Device.InvokeOnMainThreadAsync(action);
            }

            action?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Until Xamarin.Forms can be reached, the function runs on the calling thread.
        /// </summary>
        public Task InvokeOnMainThreadAsync(Func<Task> function)
        {
            if (CheckIfXamarinFormsIsInitialized())
            {
                return Device.InvokeOnMainThreadAsync(function);
            }

            // A null function yields a completed task instead of throwing.
            return function?.Invoke() ?? Task.CompletedTask;
        }

        /// <summary>
        /// new Uri throws for a null or relative URL string.
        /// </summary>
        public void OpenUrl(string url) => Device.OpenUri(new Uri(url));

        static bool CheckIfXamarinFormsIsInitialized()
        {
            if (isInitialized)
            {
                return true;
            }

            try
            {
                // Reading PlatformServices throws before Xamarin.Forms has been initialized, and
                // the catch reports that as false. A successful read returns true, but the flag is
                // cached only when a platform name is present, so an empty name makes the probe
                // run again on the next call.
                isInitialized = !string.IsNullOrEmpty(Device.PlatformServices.RuntimePlatform);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
