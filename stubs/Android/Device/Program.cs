// The device stand-in (Android's part for the app): options, start of the app, the UI thread and the command loop.
//
//   dotnet run --project stubs/Android/Device -- [--idiom phone|tablet] [--data DIR] [--assets DIR] [--res DIR]
//                                               [--env KEY=VALUE]... [--app ASSEMBLY]
// Commands (one a line on standard input; end of input = quit) are listed in Help below.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Runtime;
using Firebase.Messaging;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms.Platform.Android;

namespace Device
{
    public static class Program
    {
        private const string Help =
            "commands: show | tap N|#id | long N | type N text | clear N | done N | scroll N top | pull N | back | wait SECONDS | background | foreground\n" +
            "          font N | pick PATH | draw N x1,y1 x2,y2 ... | shot N PATH | push key=value ... | link URL | shade | notify N [action] | help | quit";

        private static readonly BlockingCollection<string> Input = new BlockingCollection<string>();
        private static readonly object OutputLock = new object();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static string lastScreen;
        private static string pickedMedia;
        private static bool quit;
        private static Screen current;

        internal static Activities Activities { get; private set; }

        public static int Main(string[] args)
        {
            var repo = FindRepository();
            var appName = "RequesterClient.Droid";
            for (var i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--idiom": DeviceHost.Settings["idiom"] = value; i++; break;
                    case "--data": DeviceHost.DataDirectory = Path.GetFullPath(value); i++; break;
                    case "--assets": DeviceHost.AssetsDirectory = Path.GetFullPath(value); i++; break;
                    case "--res": DeviceHost.ResourcesDirectory = Path.GetFullPath(value); i++; break;
                    case "--app": appName = value; i++; break;
                    case "--env":
                        var parts = value.Split('=', 2);
                        DeviceHost.Settings[parts[0]] = parts.Length > 1 ? parts[1] : string.Empty;
                        i++;
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        Console.Error.WriteLine("options: --idiom phone|tablet --data DIR --assets DIR --res DIR --env KEY=VALUE --app ASSEMBLY");
                        return 2;
                }
            }

            DeviceHost.AssetsDirectory ??= repo == null ? null : Path.Combine(repo, "RequesterClient.Droid", "Assets");
            DeviceHost.ResourcesDirectory ??= repo == null ? null : Path.Combine(repo, "RequesterClient.Droid", "Resources");
            DeviceHost.ManifestFile ??= repo == null ? null : Path.Combine(repo, "RequesterClient.Droid", "Properties", "AndroidManifest.xml");
            Directory.CreateDirectory(DeviceHost.DataDirectory);

            // As Xamarin.Android's runtime does: HOME and SpecialFolder.Personal are the app's files folder, TMPDIR its
            // cache (.NET on Linux takes Personal from XDG_DOCUMENTS_DIR).
            var cache = Path.Combine(DeviceHost.DataDirectory, "cache");
            Directory.CreateDirectory(cache);
            Environment.SetEnvironmentVariable("HOME", DeviceHost.FilesDirectory);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", DeviceHost.FilesDirectory);
            Environment.SetEnvironmentVariable("TMPDIR", cache + Path.DirectorySeparatorChar);
            // Shared preferences live beside the files folder, so wiping the app's files keeps the settings.
            Plugin.Settings.SettingsImplementation.Folder = Path.Combine(DeviceHost.DataDirectory, "shared_prefs");

            Looper.PrepareMainLooper();
            SynchronizationContext.SetSynchronizationContext(new LooperContext());

            var app = appName.EndsWith(".dll") ? Assembly.LoadFrom(Path.GetFullPath(appName)) : Assembly.Load(appName);
            var types = TypesOf(app);
            var applicationType = types.FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            var launcher = types.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (applicationType == null || launcher == null)
            {
                Console.Error.WriteLine($"{app.GetName().Name} has no [Application] class or no MainLauncher activity");
                return 1;
            }

            DeviceHost.ResourceClass = types.Where(t => t.Name == "Resource" && !t.IsNested)
                .OrderBy(t => t.Namespace == applicationType.Namespace ? 0 : 1).FirstOrDefault();
            Activities = new Activities(types, launcher);
            DeviceHost.StartActivity = (context, intent) => Activities.Start(intent);
            DeviceHost.FinishActivity = activity => Looper.MainLooper.Post(() => Activities.Finished(activity));
            // Device.OpenUri only prints the address here. Forms on Android starts a VIEW activity
            // for it, so a browser or another app would open.
            AndroidPlatformServices.OpenUriHandler = uri => Say("* open uri: " + uri);
            AndroidPlatformServices.QuitRequested += (sender, e) => Looper.MainLooper.Post(() => quit = true);
            NotificationManager.Changed += (sender, e) => Looper.MainLooper.Post(Shade.Announce);
            // Runtime permissions read a device setting that defaults to granted, and a request
            // answers at once with the same value. On Android a dangerous permission starts out
            // not granted, and a request shows the system's permission dialog.
            PermissionsImplementation.CheckStatusHook = PermissionStatusOf;
            PermissionsImplementation.RequestHook = permission => Task.FromResult(PermissionStatusOf(permission));
            // The media plugin's pick and take calls get no gallery or camera screen. They are
            // answered from the file given by the pick command, and the options passed with the
            // call are ignored.
            MediaImplementation.DeviceHook = (action, options) => Task.FromResult(AnswerMedia(action));
            Dialogs.Install();

            Say($"* device: {DeviceHost.GetSetting("idiom", "phone")}, data {DeviceHost.DataDirectory}");
            var application = (Application)Activator.CreateInstance(applicationType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            Activities.Start(Activities.LauncherIntent());

            var reader = new Thread(ReadInput) { IsBackground = true, Name = "stdin" };
            reader.Start();
            Run();
            Console.Out.Flush();
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Writes whole lines; safe from any thread.
        /// </summary>
        internal static void Say(string text)
        {
            lock (OutputLock)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }

        internal static IReadOnlyList<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        private static string FindRepository()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    if (Directory.Exists(Path.Combine(dir.FullName, "RequesterClient.Droid")))
                    {
                        return dir.FullName;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The device setting permission.camera / permission.microphone / permission.photos: granted (default), denied or unknown.
        /// </summary>
        private static PermissionStatus PermissionStatusOf(Permission permission)
        {
            var value = DeviceHost.GetSetting("permission." + permission.ToString().ToLowerInvariant(), "granted");
            return Enum.TryParse<PermissionStatus>(value, true, out var status) ? status : PermissionStatus.Granted;
        }

        /// <summary>
        /// The gallery or camera answers with a copy of the file last given by pick (once); without one the user cancels.
        /// </summary>
        private static MediaFile AnswerMedia(MediaAction action)
        {
            var path = Interlocked.Exchange(ref pickedMedia, null);
            Say($"* media: {action}" + (path == null ? " (cancelled: nothing picked)" : " -> " + Path.GetFileName(path)));
            if (path == null)
            {
                return null;
            }

            var folder = Path.Combine(DeviceHost.DataDirectory, "media");
            Directory.CreateDirectory(folder);
            var copy = Path.Combine(folder, Path.GetFileName(path));
            File.Copy(path, copy, true);
            return new MediaFile(copy);
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    Input.Add(line.Trim());
                }
            }

            Input.Add("quit");
        }

        /// <summary>
        /// The UI thread: runs the main looper; takes the next command once the last one's screen is printed;
        /// prints the screen when it changed and the looper has been quiet for a moment.
        /// </summary>
        private static void Run()
        {
            long lastRan = 0, commandAt = 0, waitUntil = 0, lastCheck = 0;
            bool changed = false, printPending = false;
            while (!quit)
            {
                var ran = RunPending();
                var now = Clock.ElapsedMilliseconds;
                if (ran > 0)
                {
                    lastRan = now;
                    changed = true;
                }

                if (waitUntil <= now)
                {
                    var quiet = now - lastRan >= 200;
                    if (printPending && (quiet || now - commandAt > 3000))
                    {
                        PrintScreen(true);
                        printPending = changed = false;
                    }
                    else if (!printPending && changed && quiet && now - lastCheck >= 250)
                    {
                        lastCheck = now;
                        changed = false;
                        PrintScreen(false);
                    }

                    if (!printPending && Input.TryTake(out var line))
                    {
                        Say("> " + line);
                        var seconds = 0.0;
                        printPending = Guard(() => Execute(line, out seconds));
                        commandAt = lastRan = Clock.ElapsedMilliseconds;
                        waitUntil = commandAt + (long)(seconds * 1000);
                        continue;
                    }
                }

                var due = Looper.MainLooper.NextDueIn();
                if (due != 0)
                {
                    Thread.Sleep(due < 0 ? 10 : (int)Math.Min(due, 10));
                }
            }
        }

        private static int RunPending()
        {
            var count = 0;
            while (true)
            {
                try
                {
                    // A callback that throws is reported, and the rest of the queue still runs. On
                    // Android an uncaught exception on the main thread ends the app's process.
                    return count + Looper.MainLooper.RunPending();
                }
                catch (Exception e)
                {
                    count++;
                    ReportException(e);
                }
            }
        }

        private static bool Guard(Func<bool> action)
        {
            try
            {
                return action();
            }
            catch (Exception e)
            {
                ReportException(e);
                return true;
            }
        }

        private static void ReportException(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }

            Say($"! exception: {e.GetType().Name}: {e.Message}");
            Console.Error.WriteLine(e);
        }

        private static void PrintScreen(bool always)
        {
            current = Screen.Capture();
            var text = current.ToString();
            if (always || text != lastScreen)
            {
                Say(text);
            }

            lastScreen = text;
        }

        /// <summary>
        /// Runs one command on the UI thread; returns whether the screen is to be printed after it.
        /// </summary>
        private static bool Execute(string line, out double waitSeconds)
        {
            waitSeconds = 0;
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var command = words[0].ToLowerInvariant();
            var argument = words.Length > 1 ? line.Substring(line.IndexOf(' ')).Trim() : string.Empty;
            switch (command)
            {
                case "show":
                    return true;
                case "help":
                    Say(Help);
                    return false;
                case "quit":
                case "exit":
                    quit = true;
                    return false;
                case "wait":
                    waitSeconds = double.TryParse(argument, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 1;
                    return true;
                case "background":
                    Activities.Background();
                    return true;
                case "foreground":
                    Activities.Foreground();
                    return true;
                case "back":
                    Activities.Top?.PerformUserInteraction();
                    Screen.Back();
                    return true;
                case "push":
                    var data = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty);
                    // The message reaches the service on a pool thread, as onMessageReceived runs
                    // off the main thread on Android. An exception thrown there is only reported
                    // here, while on Android it would end the app's process.
                    Task.Run(() => Guard(() => { FirebaseMessagingService.Deliver(new RemoteMessage(data)); return true; }));
                    return true;
                case "link":
                    Activities.Start(Activities.ViewIntent(argument));
                    return true;
                case "shade":
                    Shade.Print();
                    return false;
                case "font":
                    var shown = (current ?? Screen.Capture()).Find(argument);
                    var size = shown?.Element?.GetType().GetProperty("FontSize")?.GetValue(shown.Element);
                    Say(size == null ? "! no text element " + argument + " on the screen (see show)" : $"* [{shown.Number}] font size {size}");
                    return true;
                case "pick":
                    if (!File.Exists(argument))
                    {
                        Say("! no such file: " + argument);
                        return false;
                    }

                    pickedMedia = Path.GetFullPath(argument);
                    Say("* the next photo, video or camera request gets " + pickedMedia);
                    return true;
                case "shot":
                    // What a painted canvas shows, as a PNG file.
                    var canvas = words.Length > 2 ? (current ?? Screen.Capture()).Find(words[1])?.Element as SkiaSharp.Views.Forms.SKCanvasView : null;
                    if (canvas?.LastSnapshot == null)
                    {
                        Say("! no painted canvas " + argument + " on the screen (see show)");
                        return false;
                    }

                    using (var png = canvas.LastSnapshot.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                    {
                        File.WriteAllBytes(words[2], png.ToArray());
                    }

                    Say($"* [{words[1]}] written to {words[2]}");
                    return true;
                case "notify":
                    var n = argument.Split(' ', 2);
                    if (!Shade.Tap(n[0], n.Length > 1 ? n[1] : null))
                    {
                        Say("! no such notification or action: " + argument);
                        return false;
                    }

                    return true;
                case "tap":
                case "long":
                case "type":
                case "clear":
                case "done":
                case "scroll":
                case "pull":
                case "draw":
                    var target = words.Length > 1 ? words[1] : string.Empty;
                    var item = (current ?? Screen.Capture()).Find(target);
                    if (item == null)
                    {
                        Say("! no element " + target + " on the screen (see show)");
                        return false;
                    }

                    Activities.Top?.PerformUserInteraction();
                    var text = words.Length > 2 ? words[2] : string.Empty;
                    var done = command == "tap" ? item.Tap() : command == "long" ? item.LongTap() : command == "done" ? item.Done() :
                        command == "scroll" ? text == "top" && item.ScrollTop() : command == "pull" ? item.Pull() : command == "draw" ? item.Draw(text) : item.Type(command == "clear" ? string.Empty : text);
                    if (!done)
                    {
                        Say($"! [{item.Number}] {item.Kind} does not take '{command}'");
                    }

                    return true;
                default:
                    Say("! unknown command: " + line + "\n" + Help);
                    return false;
            }
        }

        /// <summary>
        /// Android's main-thread context: continuations of awaits on the UI thread go back to the main looper.
        /// </summary>
        private sealed class LooperContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Looper.MainLooper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Looper.MainLooper.IsCurrentThread)
                {
                    d(state);
                    return;
                }

                using var done = new ManualResetEventSlim();
                Looper.MainLooper.Post(() =>
                {
                    try
                    {
                        d(state);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
