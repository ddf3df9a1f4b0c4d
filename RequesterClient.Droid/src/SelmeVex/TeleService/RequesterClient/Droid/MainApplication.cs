/*
 * Sets up app-wide state when the Android process creates the application object. The constructor
 * starts a global stopwatch and publishes theme colors as hex strings before OnCreate runs.
 * OnCreate registers this class for activity lifecycle callbacks, which keep the current-activity
 * plugin pointed at the latest started or resumed activity and maintain a foreground flag.
 * Memory-trim requests clear the image loader's memory cache.
 */
using System;

using Android.App;
using Android.OS;
using FFImageLoading;
using Plugin.CurrentActivity;
using SelmeVex.TeleService.RequesterClient.Core.Logger.EventTracking;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Droid
{
    //You can specify additional application information in this attribute
    [Application]
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// True from an activity's resume until the next pause. Starts false before any activity
        /// resumes.
        /// </summary>
        public static bool IsInForeground { get; private set; } = false;

        public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership transer)
          : base(handle, transer)
        {
            // Started here, before OnCreate, so timing covers the whole application startup.
            GlobalStopwatch.Instance.Start();

            InitColors();
        }

        public override void OnCreate()
        {
            base.OnCreate();
            // The plugin is initialized before callbacks are registered, so the first activity
            // events can already update it.
            CrossCurrentActivity.Current.Init(this);
            RegisterActivityLifecycleCallbacks(this);
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }

        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
            // Moving between activities pauses the old one before resuming the new one, so the
            // flag briefly drops and is set again.
            IsInForeground = false;
        }

        public void OnActivityResumed(Activity activity)
        {
            // Start and resume both update the activity, so it follows whichever activity became
            // visible most recently.
            CrossCurrentActivity.Current.Activity = activity;
            IsInForeground = true;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Activity activity)
        {
        }

        public override void OnTrimMemory([Android.Runtime.GeneratedEnum] Android.Content.TrimMemory level)
        {
            // Every trim level, however mild, drops all cached images held in memory.
            ImageService.Instance.InvalidateMemoryCache();

            base.OnTrimMemory(level);
        }

        private void InitColors()
        {
            // x8 writes the ARGB int as eight lowercase hex digits, alpha first. For example,
            // opaque red 0xFFFF0000 becomes "#ffff0000".
            string primary = String.Format("#{0:x8}", Android.Support.V4.Content.ContextCompat.GetColor(this, Resource.Color.selmevex_primary));
            string secondary = String.Format("#{0:x8}", Android.Support.V4.Content.ContextCompat.GetColor(this, Resource.Color.selmevex_secondary));
            string modalBackgroundColor = String.Format("#{0:x8}", Android.Support.V4.Content.ContextCompat.GetColor(this, Resource.Color.modal_background));
            string modalMainButtonColor = String.Format("#{0:x8}", Android.Support.V4.Content.ContextCompat.GetColor(this, Resource.Color.modal_MainButtonColor));
            string reportColor = String.Format("#{0:x8}", Android.Support.V4.Content.ContextCompat.GetColor(this, Resource.Color.reportBugColor));

            ColorStrings.Init(primary, secondary, modalBackgroundColor, modalMainButtonColor, reportColor);
        }
    }
}
