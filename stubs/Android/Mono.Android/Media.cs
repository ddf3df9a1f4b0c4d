// Stand-in for Mono.Android's Android.Media, Android.Hardware (+ .Camera2, .Display), Android.Bluetooth, Android.Net.Wifi, Android.Webkit and Android.Util: placeholders that keep state, no devices.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Media
{
    /// <summary>
    /// In-memory imitations of audio routing, ringtones, image readers, cameras, display listeners,
    /// Bluetooth and Wi-Fi constants, MIME lookup and logging; several answers come from DeviceHost
    /// settings such as headset and camera.orientation instead of from hardware.
    /// </summary>
    public enum Mode
    {
        Normal = 0,
        Ringtone = 1,
        InCall = 2,
        InCommunication = 3
    }

    public enum GetDevicesTargets
    {
        Inputs = 1,
        Outputs = 2,
        All = 3
    }

    public enum AudioDeviceType
    {
        BuiltinEarpiece = 1,
        BuiltinSpeaker = 2,
        WiredHeadset = 3,
        WiredHeadphones = 4,
        BluetoothSco = 7,
        BluetoothA2dp = 8,
        AuxLine = 19
    }

    public class AudioDeviceInfo : Java.Lang.Object
    {
        public AudioDeviceInfo(AudioDeviceType type)
        {
            Type = type;
        }

        public AudioDeviceType Type { get; }
    }

    /// <summary>
    /// Audio routing state; the output devices follow the device setting headset (wired, bluetooth or none).
    /// </summary>
    public class AudioManager : Java.Lang.Object
    {
        public Mode Mode { get; set; }

        public bool SpeakerphoneOn { get; set; }

        public bool WiredHeadsetOn => DeviceHost.GetSetting("headset", "none") == "wired";

        public bool BluetoothScoOn => DeviceHost.GetSetting("headset", "none") == "bluetooth";

        /// <summary>
        /// A2DP is reported on exactly when SCO is, unlike Android, where the two Bluetooth
        /// profiles are reported separately.
        /// </summary>
        public bool BluetoothA2dpOn => BluetoothScoOn;

        /// <summary>
        /// The flags are ignored: the same list of earpiece, speaker and headset entries comes back
        /// even for Inputs, whereas Android filters by the flags.
        /// </summary>
        public AudioDeviceInfo[] GetDevices(GetDevicesTargets flags)
        {
            var devices = new List<AudioDeviceInfo> { new AudioDeviceInfo(AudioDeviceType.BuiltinEarpiece), new AudioDeviceInfo(AudioDeviceType.BuiltinSpeaker) };
            if (WiredHeadsetOn)
            {
                devices.Add(new AudioDeviceInfo(AudioDeviceType.WiredHeadset));
            }

            if (BluetoothScoOn)
            {
                devices.Add(new AudioDeviceInfo(AudioDeviceType.BluetoothSco));
                devices.Add(new AudioDeviceInfo(AudioDeviceType.BluetoothA2dp));
            }

            return devices.ToArray();
        }
    }

    public enum RingtoneType
    {
        Ringtone = 1,
        Notification = 2,
        Alarm = 4
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/" + type.ToString().ToLowerInvariant());

        public static Ringtone GetRingtone(Context context, Android.Net.Uri uri) => new Ringtone(uri);
    }

    /// <summary>
    /// Silent; IsPlaying follows Play and Stop.
    /// </summary>
    public class Ringtone : Java.Lang.Object
    {
        internal Ringtone(Android.Net.Uri uri)
        {
            Uri = uri;
        }

        public Android.Net.Uri Uri { get; }

        public bool IsPlaying { get; private set; }

        public void Play() => IsPlaying = true;

        public void Stop() => IsPlaying = false;
    }

    /// <summary>
    /// No camera feeds it: it never has an image.
    /// </summary>
    public class ImageReader : Java.Lang.Object
    {
        private ImageReader(int width, int height, Android.Graphics.ImageFormatType format, int maxImages)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public Android.Views.Surface Surface { get; } = new Android.Views.Surface();

        public static ImageReader NewInstance(int width, int height, Android.Graphics.ImageFormatType format, int maxImages) =>
            new ImageReader(width, height, format, maxImages);

        /// <summary>
        /// The listener and handler are dropped, so OnImageAvailable is never called.
        /// </summary>
        public void SetOnImageAvailableListener(IOnImageAvailableListener listener, Handler handler)
        {
        }

        public Image AcquireLatestImage() => null;

        public void Close()
        {
        }

        public interface IOnImageAvailableListener : Android.Runtime.IJavaObject
        {
            void OnImageAvailable(ImageReader reader);
        }
    }

    public class Image : Java.Lang.Object
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public Plane[] Planes { get; set; } = new Plane[0];

        public Plane[] GetPlanes() => Planes;

        public void Close()
        {
        }

        public class Plane : Java.Lang.Object
        {
            public Java.Nio.ByteBuffer Buffer { get; set; }
        }
    }
}

namespace Android.Hardware
{
    public enum SensorDelay
    {
        Fastest = 0,
        Game = 1,
        Ui = 2,
        Normal = 3
    }

    public enum CameraFacing
    {
        Back = 0,
        Front = 1
    }

    /// <summary>
    /// The old camera API: only the parameters (flash mode) are kept.
    /// </summary>
    public class Camera : Java.Lang.Object
    {
        private Parameters parameters = new Parameters();

        public Parameters GetParameters() => parameters;

        public void SetParameters(Parameters value) => parameters = value;

        public class Parameters : Java.Lang.Object
        {
            public const string FlashModeOff = "off";
            public const string FlashModeTorch = "torch";

            public string FlashMode { get; set; } = FlashModeOff;
        }
    }
}

namespace Android.Hardware.Camera2
{
    public class CameraAccessException : Java.Lang.Exception
    {
    }

    public class CameraCharacteristics : Java.Lang.Object
    {
        public static Key SensorOrientation { get; } = new Key("android.sensor.orientation");

        /// <summary>
        /// Keys are compared by reference, so only the SensorOrientation instance gets the setting;
        /// any other key yields a boxed 0 rather than the null Android gives for an unavailable
        /// key.
        /// </summary>
        public Java.Lang.Object Get(Key key) => Java.Lang.Object.FromValue(key == SensorOrientation ? DeviceHost.GetIntSetting("camera.orientation", 90) : 0);

        public class Key : Java.Lang.Object
        {
            public Key(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }
    }

    public class CameraManager : Java.Lang.Object
    {
        /// <summary>
        /// Every camera id, known or not, gets the same characteristics; Android throws for an
        /// unknown id.
        /// </summary>
        public CameraCharacteristics GetCameraCharacteristics(string cameraId) => new CameraCharacteristics();
    }
}

namespace Android.Hardware.Display
{
    public class DisplayManager : Java.Lang.Object
    {
        private readonly List<IDisplayListener> listeners = new List<IDisplayListener>();

        /// <summary>
        /// Listeners are only stored; nothing in this stub calls them.
        /// </summary>
        public void RegisterDisplayListener(IDisplayListener listener, Handler handler) => listeners.Add(listener);

        public void UnregisterDisplayListener(IDisplayListener listener) => listeners.Remove(listener);

        public interface IDisplayListener : Android.Runtime.IJavaObject
        {
            void OnDisplayAdded(int displayId);

            void OnDisplayChanged(int displayId);

            void OnDisplayRemoved(int displayId);
        }
    }
}

namespace Android.Bluetooth
{
    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3
    }

    public static class BluetoothProfile
    {
        public const string ExtraState = "android.bluetooth.profile.extra.STATE";
    }

    public static class BluetoothHeadset
    {
        public const string ActionConnectionStateChanged = "android.bluetooth.headset.profile.action.CONNECTION_STATE_CHANGED";
    }

    public static class BluetoothA2dp
    {
        public const string ActionConnectionStateChanged = "android.bluetooth.a2dp.profile.action.CONNECTION_STATE_CHANGED";
    }
}

namespace Android.Net
{
    public enum WifiMode
    {
        Full = 1,
        ScanOnly = 2,
        FullHighPerf = 3
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object
    {
        public static WifiManager FromContext(Context context) => (WifiManager)context.GetSystemService(Context.WifiService);

        public WifiLock CreateWifiLock(Android.Net.WifiMode lockType, string tag) => new WifiLock();

        public class WifiLock : Java.Lang.Object
        {
            /// <summary>
            /// One flag stands in for the lock, so two Acquire calls then one Release leave it
            /// released, unlike Android's reference-counted WifiLock.
            /// </summary>
            public bool IsHeld { get; private set; }

            public void Acquire() => IsHeld = true;

            public void Release() => IsHeld = false;
        }
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif", ["bmp"] = "image/bmp",
            ["webp"] = "image/webp", ["mp4"] = "video/mp4", ["3gp"] = "video/3gpp", ["mov"] = "video/quicktime", ["mp3"] = "audio/mpeg",
            ["m4a"] = "audio/mp4", ["wav"] = "audio/x-wav", ["pdf"] = "application/pdf", ["txt"] = "text/plain", ["html"] = "text/html",
            ["htm"] = "text/html", ["json"] = "application/json", ["xml"] = "text/xml", ["zip"] = "application/zip", ["csv"] = "text/comma-separated-values",
            ["doc"] = "application/msword", ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xls"] = "application/vnd.ms-excel", ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ["ppt"] = "application/vnd.ms-powerpoint", ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation"
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>
        /// The extension after the last dot of the url's last segment (query and fragment dropped); empty if none.
        /// </summary>
        public static string GetFileExtensionFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }

            var path = url.Split('#')[0].Split('?')[0];
            var name = path.Substring(path.LastIndexOf('/') + 1);
            var dot = name.LastIndexOf('.');
            return dot >= 0 && System.Text.RegularExpressions.Regex.IsMatch(name, @"^[a-zA-Z_0-9\.\-\(\)\%]+$") ? name.Substring(dot + 1) : string.Empty;
        }

        public string GetMimeTypeFromExtension(string extension) => extension != null && Types.TryGetValue(extension, out var type) ? type : null;
    }
}

namespace Android.Util
{
    /// <summary>
    /// Writes "time level/tag: message" lines to stderr, or to DeviceHost.LogFile when that is set.
    /// </summary>
    public static class Log
    {
        private static readonly object Gate = new object();

        public static int Verbose(string tag, string msg) => Write("V", tag, msg, null);

        public static int Verbose(string tag, Exception tr, string msg) => Write("V", tag, msg, tr);

        public static int Debug(string tag, string msg) => Write("D", tag, msg, null);

        public static int Debug(string tag, Exception tr, string msg) => Write("D", tag, msg, tr);

        public static int Debug(string tag, string msg, Exception tr) => Write("D", tag, msg, tr);

        public static int Info(string tag, string msg) => Write("I", tag, msg, null);

        public static int Info(string tag, Exception tr, string msg) => Write("I", tag, msg, tr);

        public static int Info(string tag, string msg, Exception tr) => Write("I", tag, msg, tr);

        public static int Warn(string tag, string msg) => Write("W", tag, msg, null);

        public static int Warn(string tag, Exception tr, string msg) => Write("W", tag, msg, tr);

        public static int Warn(string tag, string msg, Exception tr) => Write("W", tag, msg, tr);

        public static int Error(string tag, string msg) => Write("E", tag, msg, null);

        public static int Error(string tag, Exception tr, string msg) => Write("E", tag, msg, tr);

        public static int Error(string tag, string msg, Exception tr) => Write("E", tag, msg, tr);

        private static int Write(string level, string tag, string msg, Exception tr)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} {level}/{tag}: {msg}" + (tr == null ? string.Empty : Environment.NewLine + tr);
            lock (Gate)
            {
                if (DeviceHost.LogFile != null)
                {
                    File.AppendAllText(DeviceHost.LogFile, line + Environment.NewLine);
                }
                else
                {
                    Console.Error.WriteLine(line);
                }
            }

            return line.Length;
        }
    }
}

namespace Android.Util
{
    public class Size : Java.Lang.Object
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public override string ToString() => Width + "x" + Height;
    }
}
