// Stand-in for Mono.Android's Android.Content (+ .PM, .Res) and Android.Net.Uri: contexts over the device's data folder, intents and bundles as dictionaries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NoHistory = 0x40000000,
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
        ClearTop = 0x4000000,
        ReorderToFront = 0x20000
    }

    public enum FileCreationMode
    {
        Private = 0,
        Append = 0x8000
    }

    public enum TrimMemory
    {
        RunningModerate = 5,
        RunningLow = 10,
        RunningCritical = 15,
        UiHidden = 20,
        Background = 40,
        Moderate = 60,
        Complete = 80
    }

    /// <summary>
    /// The app's context: files under <see cref="DeviceHost.DataDirectory"/>, assets and resources from the
    /// device's folders, system services from one shared set.
    /// </summary>
    public class Context : Java.Lang.Object
    {
        public const string AudioService = "audio";
        public const string CameraService = "camera";
        public const string DisplayService = "display";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string VibratorService = "vibrator";
        public const string WifiService = "wifi";
        public const string WindowService = "window";

        private static readonly Dictionary<string, Java.Lang.Object> systemServices = new Dictionary<string, Java.Lang.Object>();

        public virtual string PackageName => AppManifest.Package;

        public virtual PackageManager PackageManager { get; } = new PackageManager();

        public virtual ApplicationInfo ApplicationInfo { get; } = new ApplicationInfo();

        public virtual AssetManager Assets { get; } = new AssetManager();

        public virtual Resources Resources { get; } = new Resources();

        public virtual Java.IO.File FilesDir => new Java.IO.File(DeviceHost.FilesDirectory);

        public string GetString(int resId) => Resources.GetString(resId);

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            lock (systemServices)
            {
                if (!systemServices.TryGetValue(name, out var service))
                {
                    service = name switch
                    {
                        AudioService => new Android.Media.AudioManager(),
                        CameraService => new Android.Hardware.Camera2.CameraManager(),
                        DisplayService => new Android.Hardware.Display.DisplayManager(),
                        NotificationService => new NotificationManager(),
                        PowerService => new PowerManager(),
                        VibratorService => new Vibrator(),
                        WifiService => new Android.Net.Wifi.WifiManager(),
                        WindowService => new Android.Views.WindowManager(),
                        _ => null
                    };
                    systemServices[name] = service;
                }

                return service;
            }
        }

        public Stream OpenFileOutput(string name, FileCreationMode mode)
        {
            return new FileStream(GetFileStreamPath(name).Path, mode == FileCreationMode.Append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        }

        public Stream OpenFileInput(string name)
        {
            var path = GetFileStreamPath(name).Path;
            if (!System.IO.File.Exists(path))
            {
                throw new Java.IO.FileNotFoundException(path);
            }

            return new FileStream(path, FileMode.Open, FileAccess.Read);
        }

        public Java.IO.File GetFileStreamPath(string name) => new Java.IO.File(Path.Combine(DeviceHost.FilesDirectory, name));

        public virtual void StartActivity(Intent intent) => DeviceHost.OnStartActivity(this, intent);

        public virtual ComponentName StartService(Intent intent)
        {
            DeviceHost.OnStartService(this, intent);
            // An intent without ComponentType is still passed to the runner and gives null here.
            // On Android, starting a service with an implicit intent throws
            // IllegalArgumentException.
            return intent.ComponentType == null ? null : new ComponentName(PackageName, intent.ComponentType.FullName);
        }

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            DeviceHost.Register(receiver, filter);
            // Always returns null. On Android this returns the current sticky broadcast that
            // matches the filter, so registering for ActionHeadsetPlug there gives the present
            // headset state at once.
            return null;
        }
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper()
        {
        }

        public ContextWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string packageName, string className)
        {
            PackageName = packageName;
            ClassName = className;
        }

        public string PackageName { get; }

        public string ClassName { get; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public List<string> Actions { get; } = new List<string>();
    }

    /// <summary>
    /// An intent: action, data, type, flags, extras and the component (the .NET type of the activity or service).
    /// </summary>
    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionHeadsetPlug = "android.intent.action.HEADSET_PLUG";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraAlternateIntents = "android.intent.extra.ALTERNATE_INTENTS";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
        }

        public Intent(string action, Android.Net.Uri uri, Context packageContext, Type type)
        {
            Action = action;
            Data = uri;
            ComponentType = type;
        }

        public Intent(Intent o)
        {
            Action = o.Action;
            Data = o.Data;
            Type = o.Type;
            Flags = o.Flags;
            ComponentType = o.ComponentType;
            if (o.Extras != null)
            {
                PutExtras(o.Extras);
            }
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; set; }

        public ActivityFlags Flags { get; set; }

        /// <summary>
        /// The activity or service class this intent names; null for an implicit intent.
        /// </summary>
        public Type ComponentType { get; set; }

        /// <summary>
        /// A copy-free view of the extras; null while there are none (as on Android).
        /// </summary>
        public Bundle Extras { get; private set; }

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.ExtrasOrNew().PutValue(ExtraIntent, target);
            chooser.ExtrasOrNew().PutString(ExtraTitle, title);
            return chooser;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, long value) => Put(name, value);

        public Intent PutExtra(string name, int value) => Put(name, value);

        public Intent PutExtra(string name, IParcelable value) => Put(name, value);

        public Intent PutExtra(string name, IParcelable[] value) => Put(name, value);

        public Intent PutExtras(Bundle extras)
        {
            ExtrasOrNew().PutAll(extras);
            return this;
        }

        public int GetIntExtra(string name, int defaultValue) => Extras?.Get(name) is int value ? value : defaultValue;

        public override string ToString() =>
            $"Intent {{ act={Action} dat={Data} cmp={ComponentType?.Name} flg={Flags} extras={Extras} }}";

        private Intent Put(string name, object value)
        {
            ExtrasOrNew().PutValue(name, value);
            return this;
        }

        private Bundle ExtrasOrNew() => Extras ??= new Bundle();
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        User = 2,
        Sensor = 4,
        FullSensor = 10
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// Any package name gets this manifest's values, and the flags are ignored. On Android an
        /// unknown package throws PackageManager.NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo
        {
            PackageName = packageName,
            VersionName = AppManifest.VersionName,
            VersionCode = AppManifest.VersionCode
        };
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }

        public string VersionName { get; set; }

        public int VersionCode { get; set; }
    }

    /// <summary>
    /// The application's label from the manifest: a string reference gives LabelRes, plain text NonLocalizedLabel.
    /// </summary>
    public class ApplicationInfo : Java.Lang.Object
    {
        public int LabelRes => Resources.StringIdOf(AppManifest.Label);

        public Java.Lang.ICharSequence NonLocalizedLabel => LabelRes == 0 ? new Java.Lang.String(AppManifest.Label) : null;
    }

    /// <summary>
    /// The app's AndroidManifest.xml (<see cref="DeviceHost.ManifestFile"/>) as the package manager reads it.
    /// </summary>
    internal static class AppManifest
    {
        private static readonly XNamespace AndroidNamespace = "http://schemas.android.com/apk/res/android";
        private static XElement root;

        public static string Package => (string)Root.Attribute("package");

        public static string VersionName => (string)Root.Attribute(AndroidNamespace + "versionName");

        public static int VersionCode => (int?)Root.Attribute(AndroidNamespace + "versionCode") ?? 0;

        public static string Label => (string)Root.Element("application")?.Attribute(AndroidNamespace + "label");

        private static XElement Root => root ??= XDocument.Load(DeviceHost.ManifestFile ?? "AndroidManifest.xml").Root;
    }
}

namespace Android.Content.Res
{
    public enum Access
    {
        Unknown = 0,
        Random = 1,
        Streaming = 2,
        Buffer = 3
    }

    public enum Orientation
    {
        Undefined = 0,
        Portrait = 1,
        Landscape = 2
    }

    /// <summary>
    /// Reads files of <see cref="DeviceHost.AssetsDirectory"/>.
    /// </summary>
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName, Access accessMode = Access.Streaming)
        {
            var path = Path.Combine(DeviceHost.AssetsDirectory ?? "Assets", fileName);
            if (!System.IO.File.Exists(path))
            {
                throw new Java.IO.FileNotFoundException(fileName);
            }

            return new FileStream(path, FileMode.Open, FileAccess.Read);
        }
    }

    /// <summary>
    /// One colour for every state.
    /// </summary>
    public class ColorStateList : Java.Lang.Object
    {
        public ColorStateList(int defaultColor) => DefaultColor = defaultColor;

        public int DefaultColor { get; }
    }

    public class Configuration : Java.Lang.Object
    {
        /// <summary>
        /// Portrait unless the screen (device settings) is wider than high.
        /// </summary>
        public Orientation Orientation =>
            DeviceHost.GetIntSetting("screen.width", 1080) > DeviceHost.GetIntSetting("screen.height", 1920) ? Orientation.Landscape : Orientation.Portrait;
    }

    /// <summary>
    /// Resource values: an id is named through <see cref="DeviceHost.ResourceClass"/> (e.g. Resource.String.app_name)
    /// and its value read from ResourcesDirectory/values*/ *.xml (&lt;string name=...&gt;, &lt;color name=...&gt;).
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        private static Dictionary<string, string> values;

        public Configuration Configuration { get; } = new Configuration();

        public string GetString(int id)
        {
            var name = GetResourceName("String", id);
            return name != null && Values.TryGetValue("string/" + name, out var value)
                ? value.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n")
                : throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
        }

        /// <summary>
        /// The colour as packed ARGB (#RGB, #ARGB, #RRGGBB or #AARRGGBB; a reference @color/x is followed).
        /// </summary>
        public int GetColor(int id)
        {
            var name = GetResourceName("Color", id);
            if (name == null || !Values.TryGetValue("color/" + name, out var value))
            {
                throw new NotFoundException("Color resource ID #0x" + id.ToString("x"));
            }

            while (value.StartsWith("@color/") && Values.TryGetValue("color/" + value.Substring(7), out var next))
            {
                value = next;
            }

            return Android.Graphics.Color.ParseColor(value).ToArgb();
        }

        /// <summary>
        /// The id of a string reference such as @string/app_name; 0 for anything else.
        /// </summary>
        internal static int StringIdOf(string reference) =>
            reference?.StartsWith("@string/") == true ? (int?)DeviceHost.ResourceClass?.GetNestedType("String")?.GetField(reference.Substring(8))?.GetValue(null) ?? 0 : 0;

        private static string GetResourceName(string kind, int id)
        {
            var nested = DeviceHost.ResourceClass?.GetNestedType(kind);
            return nested?.GetFields().FirstOrDefault(f => f.IsLiteral || f.IsStatic ? f.FieldType == typeof(int) && (int)f.GetValue(null) == id : false)?.Name;
        }

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values != null)
                {
                    return values;
                }

                var result = new Dictionary<string, string>();
                // Only the unqualified values folder is read, so every lookup gets the default
                // resources. Android would pick qualified folders such as values-fr or values-land
                // to match the configuration.
                var folder = Path.Combine(DeviceHost.ResourcesDirectory ?? "Resources", "values");
                if (Directory.Exists(folder))
                {
                    foreach (var file in Directory.GetFiles(folder, "*.xml"))
                    {
                        foreach (var element in XDocument.Load(file).Root.Elements())
                        {
                            var name = (string)element.Attribute("name");
                            if (name != null)
                            {
                                result[element.Name.LocalName + "/" + name] = element.Value.Trim().Trim('"');
                            }
                        }
                    }
                }

                return values = result;
            }
        }

        public class NotFoundException : Java.Lang.Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
        }

        public string Scheme => text.Contains(':') ? text.Substring(0, text.IndexOf(':')) : null;

        /// <summary>
        /// For an absolute URI this is System.Uri's AbsolutePath, which stays percent-encoded, and
        /// any other text is returned whole. Android's Uri.getPath returns the decoded path and
        /// gives null for an opaque URI such as a mailto: one.
        /// </summary>
        public string Path => System.Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.AbsolutePath : text;

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }
}
