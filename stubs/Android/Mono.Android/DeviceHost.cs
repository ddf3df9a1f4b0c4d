// Stand-in for the Android OS side of Mono.Android: the seam between the SDK stand-in and the device runner.
//
// The device runner (a console program) uses only this file's members and a few public "Perform*" methods:
//   * Folders: DataDirectory (ANDROID_DEVICE_DIR, default <temp>/android-device: FilesDir, keystore, prefs),
//     AssetsDirectory (ANDROID_ASSETS_DIR; AssetManager reads here), ResourcesDirectory (ANDROID_RES_DIR, the
//     res/ folder whose values/*.xml give strings and colours) with ResourceClass (the app's aapt Resource class,
//     mapping ids to names), ManifestFile (ANDROID_MANIFEST, the app's AndroidManifest.xml: package, version, label).
//   * Settings: Settings / GetSetting(key, default); a missing key falls back to the environment variable
//     ANDROID_<KEY> (upper case, '.' -> '_'). Keys read by the stand-ins: sdk (29),
//     idiom (phone|tablet), scaling (1), screen.width/screen.height (pixels, 1080x1920),
//     playservices (0 = available), arcore (an ArCoreApk.Availability name, default SupportedInstalled),
//     ar.tracking (Tracking|Paused|Stopped, default Tracking), headset (wired|bluetooth|none), fcm.token.
//   * Activities: StartActivity is called for every Context.StartActivity (after StartedIntents records it); the
//     runner creates the activity (Activator + Activity.Attach + Perform*). Without a handler the intent is only
//     recorded. FinishActivity is called by Activity.Finish.
//   * Services: Context.StartService runs the service in-process by default (one instance per type, OnCreate once,
//     then OnStartCommand); StartService may replace that.
//   * Broadcasts: SendBroadcast(intent) delivers to receivers registered with Context.RegisterReceiver.
//   * UI thread: Looper.MainLooper is a single-thread queue; the runner calls Looper.MainLooper.RunPending() (or
//     Loop()) on its UI thread. Handler, Forms' BeginInvokeOnMainThread and timers post there.
//   * Notification shade: NotificationManager.Shade / Changed / Tap(id, action).
//   * Log: Android.Util.Log writes to stderr, or to LogFile when set (ANDROID_LOG_FILE).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;

namespace Android.App
{
    public static class DeviceHost
    {
        private static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        private static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        private static int startId;

        public static string DataDirectory { get; set; } =
            Environment.GetEnvironmentVariable("ANDROID_DEVICE_DIR") ?? Path.Combine(Path.GetTempPath(), "android-device");

        public static string AssetsDirectory { get; set; } = Environment.GetEnvironmentVariable("ANDROID_ASSETS_DIR");

        public static string ResourcesDirectory { get; set; } = Environment.GetEnvironmentVariable("ANDROID_RES_DIR");

        public static string ManifestFile { get; set; } = Environment.GetEnvironmentVariable("ANDROID_MANIFEST");

        /// <summary>
        /// The app's generated Resource class; its nested classes (String, Color, Drawable, ...) map ids to names.
        /// </summary>
        public static Type ResourceClass { get; set; }

        public static string LogFile { get; set; } = Environment.GetEnvironmentVariable("ANDROID_LOG_FILE");

        public static ConcurrentDictionary<string, string> Settings { get; } = new ConcurrentDictionary<string, string>();

        public static Action<Context, Intent> StartActivity { get; set; }

        public static Action<Activity> FinishActivity { get; set; }

        public static Action<Context, Intent> StartService { get; set; } = RunService;

        /// <summary>
        /// Every intent passed to StartActivity, in order.
        /// </summary>
        public static List<Intent> StartedIntents { get; } = new List<Intent>();

        public static string GetSetting(string key, string defaultValue = null)
        {
            if (Settings.TryGetValue(key, out var value))
            {
                return value;
            }

            return Environment.GetEnvironmentVariable("ANDROID_" + key.ToUpperInvariant().Replace('.', '_')) ?? defaultValue;
        }

        public static int GetIntSetting(string key, int defaultValue)
        {
            return int.TryParse(GetSetting(key), out var value) ? value : defaultValue;
        }

        public static string FilesDirectory
        {
            get
            {
                var path = Path.Combine(DataDirectory, "files");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        internal static void OnStartActivity(Context context, Intent intent)
        {
            lock (StartedIntents)
            {
                StartedIntents.Add(intent);
            }

            StartActivity?.Invoke(context, intent);
        }

        internal static void OnStartService(Context context, Intent intent) => StartService?.Invoke(context, intent);

        /// <summary>
        /// The default service start: one instance per service type, OnCreate once, OnStartCommand per start.
        /// </summary>
        public static void RunService(Context context, Intent intent)
        {
            if (intent?.ComponentType == null)
            {
                return;
            }

            Service service;
            bool created = false;
            lock (services)
            {
                if (!services.TryGetValue(intent.ComponentType, out service))
                {
                    service = (Service)Activator.CreateInstance(intent.ComponentType);
                    services[intent.ComponentType] = service;
                    created = true;
                }
            }

            if (created)
            {
                service.OnCreate();
            }

            service.OnStartCommand(intent, 0, System.Threading.Interlocked.Increment(ref startId));
        }

        internal static void Register(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.Add((receiver, filter));
            }
        }

        /// <summary>
        /// Delivers the intent to each registered receiver whose filter names its action.
        /// </summary>
        public static void SendBroadcast(Intent intent)
        {
            List<(BroadcastReceiver Receiver, IntentFilter Filter)> matching;
            lock (receivers)
            {
                matching = receivers.FindAll(r => r.Filter.Actions.Contains(intent.Action));
            }

            foreach (var entry in matching)
            {
                entry.Receiver.OnReceive(Application.Context, intent);
            }
        }
    }
}
