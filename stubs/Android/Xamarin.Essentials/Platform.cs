// Stand-in for Xamarin.Essentials' Android Platform.Init: remembers the activity (nothing else of Essentials is used by the app).
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }
    }
}
