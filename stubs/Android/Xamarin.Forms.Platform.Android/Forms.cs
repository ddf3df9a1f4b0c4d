// Stand-in for Xamarin.Forms.Platform.Android's Forms.Init: installs Device.PlatformServices (UI thread = Looper.MainLooper), Device.Info and the system resources for the served Xamarin.Forms core.
// Seams: AndroidPlatformServices.OpenedUris / OpenUriHandler (Device.OpenUri), QuitRequested (Application quit); Device.Info reads the device settings scaling, screen.width, screen.height; idiom picks Device.Idiom.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static Context Context { get; private set; }

        public static void SetFlags(params string[] flags) => Device.SetFlags(flags);

        /// <summary>
        /// What the Android platform does at start: platform services, device info and idiom, the system
        /// resources, and the [ExportRenderer]/[ExportEffect]/[ExportCell] registrations of the loaded assemblies.
        /// </summary>
        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
            {
                return;
            }

            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            // The idiom comes from a setting. The library derives it from the screen's smallest
            // width.
            Device.SetIdiom(DeviceHost.GetSetting("idiom", "phone") == "tablet" ? TargetIdiom.Tablet : TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute), typeof(ExportCellAttribute), typeof(ExportImageSourceHandlerAttribute) });
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class AndroidPlatformServices : IPlatformServices
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Every uri passed to Device.OpenUri, in order.
        /// </summary>
        public static List<Uri> OpenedUris { get; } = new List<Uri>();

        /// <summary>
        /// Called for each opened uri (the runner shows it); none by default.
        /// </summary>
        public static Action<Uri> OpenUriHandler { get; set; }

        /// <summary>
        /// Raised when the app asks to quit.
        /// </summary>
        public static event EventHandler QuitRequested;

        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

        /// <summary>
        /// Read from a setting. The library reads the night-mode bits of the configuration's UI
        /// mode.
        /// </summary>
        public OSAppTheme RequestedTheme => DeviceHost.GetSetting("theme", "light") == "dark" ? OSAppTheme.Dark : OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            var bytes = MD5.HashData(Encoding.UTF8.GetBytes(input));
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Android's sizes in scaled pixels.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await Http.GetAsync(uri, cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync() : null;
        }

        /// <summary>
        /// A plain folder under the data directory, created on first use, stands in for the
        /// library's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStorage(Path.Combine(DeviceHost.DataDirectory, "isolated"));

        public void OpenUriAction(Uri uri)
        {
            lock (OpenedUris)
            {
                OpenedUris.Add(uri);
            }

            OpenUriHandler?.Invoke(uri);
        }

        /// <summary>
        /// Runs the callback on the UI thread after each interval for as long as it returns true.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Tick()
            {
                if (callback())
                {
                    Looper.MainLooper.Post(Tick, (long)interval.TotalMilliseconds);
                }
            }

            Looper.MainLooper.Post(Tick, (long)interval.TotalMilliseconds);
        }

        public void QuitApplication() => QuitRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Always an empty size request, with zero width and height. The library measures the
        /// element's native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();

        /// <summary>
        /// Animation frames every 16 ms, sent on the UI thread.
        /// </summary>
        private class LooperTicker : Ticker
        {
            private Timer timer;

            protected override void EnableTimer()
            {
                // Ticks come from a thread-pool timer every 16 ms, each posted to the main looper.
                // The library's ticker follows the display's animation frames instead.
                timer = new Timer(_ => Looper.MainLooper.Post(() => SendSignals(-1)), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private class FolderStorage : IIsolatedStorageFile
        {
            private readonly string root;

            public FolderStorage(string root)
            {
                this.root = root;
                Directory.CreateDirectory(root);
            }

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Full(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));

            private string Full(string path) => Path.Combine(root, path);
        }
    }

    /// <summary>
    /// Screen from the device settings screen.width/screen.height (pixels) and scaling (pixels per unit, default 1).
    /// </summary>
    public class AndroidDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize =>
            new Size(DeviceHost.GetIntSetting("screen.width", 1080), DeviceHost.GetIntSetting("screen.height", 1920));

        public override Size ScaledScreenSize => new Size(PixelScreenSize.Width / ScalingFactor, PixelScreenSize.Height / ScalingFactor);

        public override double ScalingFactor =>
            double.TryParse(DeviceHost.GetSetting("scaling"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var scaling) ? scaling : 1;
    }

    /// <summary>
    /// The Device.Styles the Android platform provides (label styles with its named sizes).
    /// </summary>
    public class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var dictionary = new ResourceDictionary();
            void Add(string key, NamedSize size, FontAttributes attributes = FontAttributes.None) =>
                dictionary[key] = new Style(typeof(Label))
                {
                    Setters =
                    {
                        new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(size, typeof(Label)) },
                        new Setter { Property = Label.FontAttributesProperty, Value = attributes }
                    }
                };

            Add(Device.Styles.TitleStyleKey, NamedSize.Large, FontAttributes.Bold);
            Add(Device.Styles.SubtitleStyleKey, NamedSize.Medium);
            Add(Device.Styles.BodyStyleKey, NamedSize.Default);
            Add(Device.Styles.CaptionStyleKey, NamedSize.Small);
            Add(Device.Styles.ListItemTextStyleKey, NamedSize.Default);
            Add(Device.Styles.ListItemDetailTextStyleKey, NamedSize.Small);
            return dictionary;
        }
    }
}
