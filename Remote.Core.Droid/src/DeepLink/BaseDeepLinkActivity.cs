/*
 * Forwards an incoming link URI to the activity already on top, or to the subclass's splash screen
 * in a new task when none is open, then finishes itself.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Plugin.CurrentActivity;

namespace Remote.Core.Droid.DeepLink
{
    public abstract class BaseDeepLinkActivity : Activity
    {
        public abstract Type SplashScreenType { get; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // This is read before base.OnCreate, since creating this activity can make the tracker
            // report this activity itself as current.
            var topActivity = CrossCurrentActivity.Current.Activity;


            base.OnCreate(savedInstanceState);

            if (Intent.Data == null)
            {
                return;
            }

            var activityType = topActivity == null ? SplashScreenType : topActivity.GetType();

            var intent = new Intent(this, activityType);

            if (topActivity == null)
            {
                intent.AddFlags(ActivityFlags.NewTask);
            }

            intent.SetData(Intent.Data);
            StartActivity(intent);
            Finish();
        }
    }
}
