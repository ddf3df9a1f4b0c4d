// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity: keeps the loaded Forms Application and maps the activity lifecycle to its Start/Sleep/Resume.
// Seams: FormsApplication (the runner shows FormsApplication.MainPage, i.e. Application.Current.MainPage); ApplicationLoaded.
using System;
using Android.OS;
using Android.Support.V7.App;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AppCompatActivity
    {
        private bool started;

        /// <summary>
        /// Raised after LoadApplication, with the activity.
        /// </summary>
        public static event EventHandler ApplicationLoaded;

        /// <summary>
        /// The application passed to LoadApplication.
        /// </summary>
        public Application FormsApplication { get; private set; }

        /// <summary>
        /// Back goes to the Forms page first; only if it does not handle it does the activity finish.
        /// </summary>
        public override void OnBackPressed()
        {
            if (FormsApplication?.MainPage?.SendBackButtonPressed() == true)
            {
                return;
            }

            base.OnBackPressed();
        }

        protected void LoadApplication(Application application)
        {
            FormsApplication = application ?? throw new ArgumentNullException(nameof(application));
            Application.Current = application;
            ApplicationLoaded?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started)
            {
                started = true;
                FormsApplication?.SendStart();
            }
            else
            {
                FormsApplication?.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            FormsApplication?.SendSleep();
        }
    }
}
