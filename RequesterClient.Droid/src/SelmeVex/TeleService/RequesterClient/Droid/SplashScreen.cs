/*
 * Launcher activity that, each time it resumes, starts MainActivity and passes on the extras and
 * data URI of the intent it was started with. This way whatever payload launched the app reaches
 * the main activity; NoHistory keeps the splash itself out of the back stack.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Droid
{
	/// <summary>
	/// Splash screen activity.
	/// </summary>
	[Activity(Name = "com.selmevex.remote.splashScreen", Label = "@string/app_name" , MainLauncher = true, NoHistory = true, Theme = "@style/TSTheme.Splash", ScreenOrientation = ScreenOrientation.FullSensor,  ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class SplashScreen : AppCompatActivity
    {
		/// <summary>
		/// Raises the resume event.
		/// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            Intent intent = new Intent(this, typeof(MainActivity));
            // A new Intent carries neither extras nor data, so both are copied across; each is
            // null-checked because a plain launcher start may carry none.
            if (this.Intent.Extras != null)
            {
                intent.PutExtras(this.Intent.Extras);
            }
            if (this.Intent.Data != null)
            {
                intent.SetData(this.Intent.Data);
            }
            StartActivity(intent);
        }


    }
}
