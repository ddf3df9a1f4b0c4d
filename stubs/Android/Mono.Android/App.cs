// Stand-in for Mono.Android's Android.App: Application, Activity, services, notifications and the manifest attributes (read by the device runner through reflection).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    /// <summary>
    /// The process's application object; the first one made is <see cref="Context"/>.
    /// </summary>
    public class Application : ContextWrapper
    {
        private static Application current;
        private readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        public Application()
        {
            current ??= this;
        }

        public Application(IntPtr handle, JniHandleOwnership transfer) : this()
        {
        }

        /// <summary>
        /// The application context; a plain Application if the runner has made none.
        /// </summary>
        public static Context Context => current ?? new Application();

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public virtual void OnTrimMemory([GeneratedEnum] TrimMemory level)
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks)
            {
                callbacks.Add(callback);
            }
        }

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks)
            {
                callbacks.Remove(callback);
            }
        }

        internal static void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            if (current == null)
            {
                return;
            }

            IActivityLifecycleCallbacks[] list;
            lock (current.callbacks)
            {
                list = current.callbacks.ToArray();
            }

            foreach (var callback in list)
            {
                call(callback);
            }
        }

        public interface IActivityLifecycleCallbacks : IJavaObject
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);

            void OnActivityDestroyed(Activity activity);

            void OnActivityPaused(Activity activity);

            void OnActivityResumed(Activity activity);

            void OnActivitySaveInstanceState(Activity activity, Bundle outState);

            void OnActivityStarted(Activity activity);

            void OnActivityStopped(Activity activity);
        }
    }

    /// <summary>
    /// An activity. The device runner creates it, sets <see cref="Intent"/> and drives it with the Perform*
    /// methods (which also tell the application's lifecycle callbacks, as Android does).
    /// </summary>
    public class Activity : ContextWrapper
    {
        public Activity()
        {
        }

        public Activity(IntPtr handle, JniHandleOwnership transfer)
        {
        }

        public Intent Intent { get; set; }

        public Android.Views.Window Window { get; } = new Android.Views.Window();

        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        public bool IsFinishing { get; private set; }

        /// <summary>
        /// The lifecycle state the runner last drove: Created, Started, Resumed, Paused, Stopped or Destroyed.
        /// </summary>
        public string LifecycleState { get; private set; }

        public virtual void Finish()
        {
            IsFinishing = true;
            DeviceHost.FinishActivity?.Invoke(this);
        }

        public virtual void OnUserInteraction()
        {
        }

        public virtual void OnBackPressed() => Finish();

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public void PerformCreate(Bundle savedInstanceState)
        {
            LifecycleState = "Created";
            OnCreate(savedInstanceState);
            // The callbacks run after OnCreate returns, whether or not the override calls the
            // base. On Android they are dispatched from inside the base Activity.onCreate, and
            // skipping that base call throws SuperNotCalledException. The other Perform methods
            // below work the same way.
            Application.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        }

        public void PerformStart()
        {
            LifecycleState = "Started";
            OnStart();
            Application.Dispatch(c => c.OnActivityStarted(this));
        }

        public void PerformResume()
        {
            LifecycleState = "Resumed";
            OnResume();
            Application.Dispatch(c => c.OnActivityResumed(this));
        }

        public void PerformPause()
        {
            LifecycleState = "Paused";
            OnPause();
            Application.Dispatch(c => c.OnActivityPaused(this));
        }

        public void PerformStop()
        {
            LifecycleState = "Stopped";
            OnStop();
            Application.Dispatch(c => c.OnActivityStopped(this));
        }

        public void PerformDestroy()
        {
            LifecycleState = "Destroyed";
            OnDestroy();
            Application.Dispatch(c => c.OnActivityDestroyed(this));
        }

        public void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        public void PerformUserInteraction() => OnUserInteraction();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }
    }

    public enum StartCommandResult
    {
        StickyCompatibility = 0,
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }

    public abstract class Service : ContextWrapper
    {
        protected Service()
        {
        }

        protected Service(IntPtr handle, JniHandleOwnership transfer)
        {
        }

        public virtual void OnCreate()
        {
        }

        public virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Returns NotSticky unless overridden. Android's Service.onStartCommand returns
        /// START_STICKY by default, or START_STICKY_COMPATIBILITY for very old target SDKs, so a
        /// subclass that relies on the default gets different restart behaviour here.
        /// </summary>
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;
    }

    /// <summary>
    /// Handles each start's intent on a worker, one at a time.
    /// </summary>
    public abstract class IntentService : Service
    {
        private Task worker = Task.CompletedTask;

        protected IntentService(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            lock (this)
            {
                // Each intent is chained as a task continuation, so OnHandleIntent runs off the
                // caller's thread, one intent at a time, even after an earlier handler threw.
                // Android's IntentService calls stopSelf after each intent and is destroyed once
                // its queue is empty, but this class never stops the service.
                worker = worker.ContinueWith(_ => OnHandleIntent(intent));
            }

            return StartCommandResult.NotSticky;
        }

        protected abstract void OnHandleIntent(Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public string Icon { get; set; }

        public string Theme { get; set; }

        public bool MainLauncher { get; set; }

        public bool NoHistory { get; set; }

        public bool ExcludeFromRecents { get; set; }

        public bool Exported { get; set; }

        public LaunchMode LaunchMode { get; set; }

        public ScreenOrientation ScreenOrientation { get; set; } = ScreenOrientation.Unspecified;

        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }

        public bool Exported { get; set; }

        public bool Enabled { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Name { get; set; }

        public bool Exported { get; set; }

        public bool Enabled { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }

        public string[] Categories { get; set; }

        public string DataScheme { get; set; }

        public string DataHost { get; set; }

        public string Icon { get; set; }

        public string Label { get; set; }

        public int Priority { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string Value { get; set; }

        public string Resource { get; set; }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        NoCreate = 0x20000000,
        CancelCurrent = 0x10000000,
        UpdateCurrent = 0x8000000,
        Immutable = 0x4000000
    }

    /// <summary>
    /// An intent to start an activity or a service later (when a notification or its action is tapped).
    /// </summary>
    public class PendingIntent : Java.Lang.Object
    {
        private PendingIntent(Context context, int requestCode, Intent intent, bool isService)
        {
            Context = context;
            RequestCode = requestCode;
            Intent = intent;
            IsService = isService;
        }

        public Context Context { get; }

        public int RequestCode { get; }

        public Intent Intent { get; }

        public bool IsService { get; }

        /// <summary>
        /// The flags are ignored, and each call makes a new PendingIntent. On Android, NoCreate can
        /// give null, and UpdateCurrent and CancelCurrent act on an existing matching
        /// PendingIntent.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags) =>
            new PendingIntent(context, requestCode, intent, false);

        public static PendingIntent GetService(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags) =>
            new PendingIntent(context, requestCode, intent, true);

        public void Send()
        {
            if (IsService)
            {
                Context.StartService(Intent);
            }
            else
            {
                Context.StartActivity(new Intent(Intent).AddFlags(ActivityFlags.NewTask));
            }
        }
    }

    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
        Max = 5
    }

    public enum NotificationVisibility
    {
        Secret = -1,
        Private = 0,
        Public = 1
    }

    [Flags]
    public enum NotificationDefaults
    {
        All = -1,
        Sound = 1,
        Vibrate = 2,
        Lights = 4
    }

    public enum NotificationPriority
    {
        Min = -2,
        Low = -1,
        Default = 0,
        High = 1,
        Max = 2
    }

    public enum BadgeIconType
    {
        None = 0,
        Small = 1,
        Large = 2
    }

    /// <summary>
    /// A posted notification, as the shade shows it.
    /// </summary>
    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; set; }

        public string Title { get; set; }

        public string Text { get; set; }

        public string Category { get; set; }

        public int SmallIcon { get; set; }

        public Android.Graphics.Bitmap LargeIcon { get; set; }

        public int Color { get; set; }

        public int Priority { get; set; }

        public int Defaults { get; set; }

        public int Number { get; set; }

        public int BadgeIconType { get; set; }

        public bool AutoCancel { get; set; }

        public bool Ongoing { get; set; }

        public PendingIntent ContentIntent { get; set; }

        public List<Action> Actions { get; } = new List<Action>();

        public override string ToString() =>
            $"{Title}: {Text}" + (Actions.Count > 0 ? " [" + string.Join(" | ", Actions.Select(a => a.Title)) + "]" : string.Empty);

        public class Action : Java.Lang.Object
        {
            public Action(int icon, string title, PendingIntent intent)
            {
                Icon = icon;
                Title = title;
                ActionIntent = intent;
            }

            public int Icon { get; }

            public string Title { get; }

            public PendingIntent ActionIntent { get; }
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; }

        public NotificationImportance Importance { get; }

        public NotificationVisibility LockscreenVisibility { get; set; }

        public bool VibrationEnabled { get; private set; }

        public void EnableVibration(bool vibration) => VibrationEnabled = vibration;
    }

    /// <summary>
    /// Posts to the device's one notification shade (<see cref="Shade"/>), which the runner shows and taps.
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        private static readonly List<KeyValuePair<int, Notification>> shade = new List<KeyValuePair<int, Notification>>();

        /// <summary>
        /// Raised after the shade changed.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// The posted notifications by id, oldest first.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<int, Notification>> Shade
        {
            get
            {
                lock (shade)
                {
                    return shade.ToList();
                }
            }
        }

        public static Dictionary<string, NotificationChannel> Channels { get; } = new Dictionary<string, NotificationChannel>();

        public static NotificationManager FromContext(Context context) => (NotificationManager)context.GetSystemService(Context.NotificationService);

        /// <summary>
        /// Taps notification <paramref name="id"/> (its content) or one of its actions (0-based); false if none.
        /// </summary>
        public static bool Tap(int id, int action = -1)
        {
            var notification = Shade.FirstOrDefault(n => n.Key == id).Value;
            if (notification == null || action >= notification.Actions.Count)
            {
                return false;
            }

            var pendingIntent = action < 0 ? notification.ContentIntent : notification.Actions[action].ActionIntent;
            if (action < 0 && notification.AutoCancel)
            {
                Remove(id);
            }

            pendingIntent?.Send();
            return true;
        }

        /// <summary>
        /// The stored channel is replaced whole. On Android, creating a channel whose id already
        /// exists only updates its name and description, and lowers its importance only if the user
        /// has not changed it. The channel's other original settings stay as they were.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Channels)
            {
                Channels[channel.Id] = channel;
            }
        }

        public void Notify(int id, Notification notification)
        {
            lock (shade)
            {
                var index = shade.FindIndex(n => n.Key == id);
                if (index >= 0)
                {
                    shade[index] = new KeyValuePair<int, Notification>(id, notification);
                }
                else
                {
                    shade.Add(new KeyValuePair<int, Notification>(id, notification));
                }
            }

            Changed?.Invoke(null, EventArgs.Empty);
        }

        public void Cancel(int id) => Remove(id);

        private static void Remove(int id)
        {
            lock (shade)
            {
                shade.RemoveAll(n => n.Key == id);
            }

            Changed?.Invoke(null, EventArgs.Empty);
        }
    }
}
