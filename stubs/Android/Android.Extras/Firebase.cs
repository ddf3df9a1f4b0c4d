// Stand-in for Xamarin.Firebase.Messaging/Iid and Xamarin.GooglePlayServices (Android.Gms.Common, Android.Gms.Tasks with its awaiter): tokens and push messages come from the device runner.
// Seams: FirebaseInstanceId.Token (the device setting fcm.token, else a made-up token kept in the data folder);
// FirebaseMessagingService.Deliver(message) / NewToken(token) start the app's [Service] subclass and call it, as the device does;
// GoogleApiAvailability answers from the device setting playservices (0 = available).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Firebase.Iid
{
    public interface IInstanceIdResult : Android.Runtime.IJavaObject
    {
        string Token { get; }
    }

    public class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>
        /// The device's push token: the setting fcm.token, else one made once and kept in the data folder.
        /// </summary>
        public static string Token
        {
            get
            {
                var token = DeviceHost.GetSetting("fcm.token");
                if (token != null)
                {
                    return token;
                }

                var path = Path.Combine(DeviceHost.DataDirectory, "fcm.token");
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(DeviceHost.DataDirectory);
                    File.WriteAllText(path, "device-" + Guid.NewGuid().ToString("N"));
                }

                return File.ReadAllText(path).Trim();
            }
        }

        /// <summary>
        /// Resolves at once with the token. In Firebase the task completes later, once the token
        /// has been fetched.
        /// </summary>
        public Android.Gms.Tasks.Task GetInstanceId() => Android.Gms.Tasks.Task.FromResult(new InstanceIdResult(Token));

        private class InstanceIdResult : Java.Lang.Object, IInstanceIdResult
        {
            public InstanceIdResult(string token)
            {
                Token = token;
            }

            public string Token { get; }
        }
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        private readonly Notification notification;

        public RemoteMessage(IDictionary<string, string> data, Notification notification = null)
        {
            Data = data ?? new Dictionary<string, string>();
            this.notification = notification;
        }

        public IDictionary<string, string> Data { get; }

        public Notification GetNotification() => notification;

        public class Notification : Java.Lang.Object
        {
            public Notification(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Title { get; }

            public string Body { get; }
        }
    }

    public class FirebaseMessagingService : Service
    {
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public virtual void OnNewToken(string token)
        {
        }

        /// <summary>
        /// Delivers a push message to the app's messaging service (the first FirebaseMessagingService subclass in
        /// the loaded assemblies), as Google Play services does.
        /// </summary>
        public static void Deliver(RemoteMessage message) => Run(service => service.OnMessageReceived(message));

        public static void NewToken(string token) => Run(service => service.OnNewToken(token));

        /// <summary>
        /// Unlike Android, which starts the service declared in the manifest, this picks the first
        /// concrete subclass found in the loaded assemblies. It builds a new instance on every
        /// call, runs OnCreate and then the callback, and never calls OnDestroy. If no subclass
        /// exists, the message or token is dropped.
        /// </summary>
        private static void Run(Action<FirebaseMessagingService> call)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && t != typeof(FirebaseMessagingService) && !t.IsAbstract);
            if (type == null)
            {
                return;
            }

            var service = (FirebaseMessagingService)Activator.CreateInstance(type);
            service.OnCreate();
            call(service);
        }
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
        public const int ServiceVersionUpdateRequired = 2;
        public const int ServiceDisabled = 3;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context) => DeviceHost.GetIntSetting("playservices", ConnectionResult.Success);

        /// <summary>
        /// Only codes 1 to 3 count as resolvable here. Play services also treats further codes,
        /// such as SERVICE_INVALID, as resolvable.
        /// </summary>
        public bool IsUserResolvableError(int errorCode) => errorCode >= 1 && errorCode <= 3;

        public string GetErrorString(int errorCode) => errorCode switch
        {
            ConnectionResult.Success => "SUCCESS",
            ConnectionResult.ServiceMissing => "SERVICE_MISSING",
            ConnectionResult.ServiceVersionUpdateRequired => "SERVICE_VERSION_UPDATE_REQUIRED",
            ConnectionResult.ServiceDisabled => "SERVICE_DISABLED",
            _ => "UNKNOWN_ERROR_CODE(" + errorCode + ")"
        };
    }
}

namespace Android.Gms.Tasks
{
    /// <summary>
    /// A Play services task over a .NET task.
    /// </summary>
    public class Task : Java.Lang.Object
    {
        private readonly Task<Java.Lang.Object> task;

        public Task(Task<Java.Lang.Object> task)
        {
            this.task = task;
        }

        /// <summary>
        /// Blocks until the task finishes and wraps failures in AggregateException. The Play
        /// services Task throws instead if it is read before completion.
        /// </summary>
        public Java.Lang.Object Result => task.Result;

        public static Task FromResult(Java.Lang.Object result) => new Task(System.Threading.Tasks.Task.FromResult(result));

        public Task<Java.Lang.Object> AsAsync() => task;
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static TaskAwaiter<Java.Lang.Object> GetAwaiter(this Android.Gms.Tasks.Task task) => task.AsAsync().GetAwaiter();
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }

        void Init(Application application);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();

        private class CurrentActivityImplementation : ICurrentActivity
        {
            private WeakReference<Activity> activity;

            public Activity Activity
            {
                get => activity != null && activity.TryGetTarget(out var value) ? value : null;
                set => activity = value == null ? null : new WeakReference<Activity>(value);
            }

            public Application Application { get; private set; }

            /// <summary>
            /// Init only keeps the application. The plugin registers activity lifecycle callbacks
            /// there, whereas here Activity changes only when it is set by hand.
            /// </summary>
            public void Init(Application application) => Application = application;
        }
    }
}

namespace ZXing.Mobile
{
    using Android.Graphics;
    using ZXing.Common;
    using ZXing.Rendering;

    /// <summary>
    /// Writes a barcode into an Android bitmap, black on white.
    /// </summary>
    public class BarcodeWriter : BarcodeWriter<Bitmap>
    {
        public BarcodeWriter()
        {
            Renderer = new BitmapRenderer();
        }
    }

    public class BitmapRenderer : IBarcodeRenderer<Bitmap>
    {
        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content) => Render(matrix, format, content, null);

        public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
        {
            var bitmap = new Bitmap(matrix.Width, matrix.Height);
            for (var y = 0; y < matrix.Height; y++)
            {
                for (var x = 0; x < matrix.Width; x++)
                {
                    // The colours are fixed to opaque black and -1, which is 0xFFFFFFFF (opaque
                    // white), and the options are ignored. The library's renderer has settable
                    // foreground and background colours.
                    bitmap.SetPixel(x, y, matrix[x, y] ? unchecked((int)0xFF000000) : -1);
                }
            }

            return bitmap;
        }
    }
}
