/*
 * Hosts the Xamarin.Forms app on Android. OnCreate starts crash reporting and initialises the
 * media, popup and Forms libraries, loads the App with the Android setup singleton, then handles
 * any deep link or notification tap in the launch intent. Because the activity is single-task,
 * later launches arrive in OnNewIntent, which swaps in the new intent and runs the same two
 * handlers. Orientation is fixed by device idiom and becomes user-controlled only while the
 * current page allows rotation.
 */
namespace SelmeVex.TeleService.RequesterClient.Droid
{
    using System;
    using System.Threading.Tasks;
    using FFImageLoading.Forms.Platform;
    using GalaSoft.MvvmLight.Ioc;
    using global::RequesterClient.IceLink;
    using SelmeVex.TeleService.RequesterClient.Core;
    using SelmeVex.TeleService.RequesterClient.Core.Common;
    using SelmeVex.TeleService.RequesterClient.Core.Extensions;
    using SelmeVex.TeleService.RequesterClient.Core.Logger;
    using SelmeVex.TeleService.RequesterClient.Core.Manager;
    using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents;
    using SelmeVex.TeleService.RequesterClient.Droid.View;
    using SelmeVex.TeleService.RequesterClient.Forms;
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.Gms.Common;
    using Android.OS;
    using Android.Runtime;
    using Android.Views;
    using Android.Widget;
    using MediaManager;
    using Microsoft.AppCenter;
    using Microsoft.AppCenter.Analytics;
    using Microsoft.AppCenter.Crashes;
    using Plugin.Permissions;
    using Rg.Plugins.Popup;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;
    using ZXing.Net.Mobile.Forms;

    [Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize,
              Icon = "@drawable/logo_color",
              Label = "@string/app_name",
              LaunchMode = LaunchMode.SingleTask,
              Name = "com.selmevex.remote.mainActivity")]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Lazy defers the SimpleIoc lookup to the first user interaction, because field
        /// initialisers run at construction, before OnCreate has loaded the app.
        /// </summary>
        private Lazy<IUserActivityTrackerManager> trackingManager = new Lazy<IUserActivityTrackerManager>(() => SimpleIoc.Default.GetInstance<IUserActivityTrackerManager>());

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Forwards the result to Plugin.Permissions, which needs this call to complete its
            // pending permission requests.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        // track user activity
        public override void OnUserInteraction()
        {
            base.OnUserInteraction();
            trackingManager.Value.TrackUserActive();
        }

        /// <inheritdoc />
        protected override async void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // Replaces Intent because HandleDeeplLinkIfRequired and HandleNotificationTap read the
            // Intent property, so they see the new launch data instead of the intent that first
            // created the activity.
            Intent = intent;

            HandleDeeplLinkIfRequired();

            await HandleNotificationTap();
        }

        /// <inheritdoc />
        protected override async void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            AppCenter.Start(Resources.GetString(Resource.String.AppCenterKey), typeof(Crashes), typeof(Analytics));

            DtlsCertificateFactory.Initialize();
            Platform.Init(this, bundle);
            CrossMediaManager.Current.Init();
            Popup.Init(this, bundle);

            // Forms flags must be set before Forms.Init to take effect.
            Xamarin.Forms.Forms.SetFlags("FastRenderers_Experimental");
            Xamarin.Forms.Forms.Init(this, bundle);
            Registrar.Registered.Register(typeof(ZXingBarcodeImageView), typeof(QrCodeRenderer));

            // Phones start in portrait and other idioms in landscape; FormsNavigationPageChanged
            // reapplies the same rule whenever the page changes.
            RequestedOrientation = Device.Idiom == TargetIdiom.Phone ? ScreenOrientation.Portrait : ScreenOrientation.Landscape;

            LoadApplication(new App(AndroidSetup.Instance));

            HandleDeeplLinkIfRequired();

            // These container lookups come after LoadApplication, which receives
            // AndroidSetup.Instance and its platform registrations.
            SimpleIoc.Default.GetInstance<IImageManager>().Initialize();

            CachedImageRenderer.Init(false);
            SimpleIoc.Default.GetInstance<INavigationServiceAsync>().CurrentPageChanged += FormsNavigationPageChanged;

            Window.SetSoftInputMode(SoftInput.AdjustResize);

            await HandleNotificationTap();

            CheckPlayServicesAvailable();
        }

        private void HandleDeeplLinkIfRequired()
        {
            // An intent without a data URI carries no deep link, so nothing is done.
            if (Intent.Data == null)
            {
                return;
            }

            try
            {
                // A malformed URI makes the Uri constructor throw; the catch logs the error and
                // lets startup continue without the deep link.
                Uri incomingUri = new Uri(Intent.Data.ToString());
                AndroidSetup.Instance.HandleDeepLinkStartParameter(incomingUri);
            }
            catch (Exception ex)
            {
                SimpleIoc.Default.GetInstance<ILogger>().Error("Unable to parse URI from intent data. Skipping DeepLink initialization", ex);
            }
        }

        /// <summary>
        /// open related incident page if remote notification was tapped
        /// </summary>
        /// <returns></returns>
        private async Task HandleNotificationTap()
        {
            // Bundle.GetLong returns 0 when the key is missing, so the > 0 test skips intents
            // without an incident id. Null Extras gives null, which is also skipped.
            long? incidentId = Intent.Extras?.GetLong("incidentId");
            if (incidentId != null && incidentId > 0)
            {
                await SimpleIoc.Default.GetInstance<INavigationServiceAsync>().NavigateTo(NavigationTarget.IncidentPage, new IncidentPageParameter(incidentId.Value));
            }
        }

        private bool CheckPlayServicesAvailable()
        {
            // check if firebase is available on the device
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            // On failure, the generic message is replaced by the platform's error text when the
            // problem is user-resolvable. In either case the message is only logged and false is
            // returned.
            if (resultCode != ConnectionResult.Success)
            {
                var errMsg = "Google Play Services not available. This device is not supported";
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                {
                    errMsg = GoogleApiAvailability.Instance.GetErrorString(resultCode);
                }

                Android.Util.Log.Error("FCMMessagingService", errMsg);
                return false;
            }

            return true;
        }

        private void FormsNavigationPageChanged(object sender, NavigationTarget currentPage)
        {
            // Example: a page whose target allows orientation change gets ScreenOrientation.User,
            // and navigating back to one that does not returns a phone to portrait.
            RequestedOrientation = currentPage.AllowsOrientationChange() ? ScreenOrientation.User :
                                    Device.Idiom == TargetIdiom.Phone ? ScreenOrientation.Portrait : ScreenOrientation.Landscape;
        }
    }
}
