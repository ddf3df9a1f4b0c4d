// Stand-in for Xam.Plugin.DeviceInfo (not served here): describes this machine (RuntimeInformation) as the app's Android device.
// Seam: none; Platform is always Android because the app runs as its Android head.
using System;
using System.Runtime.InteropServices;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Platform
    {
        Unknown,
        Android
    }

    public interface IDeviceInfo
    {
        Platform Platform { get; }

        /// <summary>
        /// Operating system version.
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Device model.
        /// </summary>
        string Model { get; }
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        private static readonly Lazy<IDeviceInfo> implementation = new Lazy<IDeviceInfo>(() => new DeviceInfoImplementation());

        public static IDeviceInfo Current => implementation.Value;
    }

    /// <summary>
    /// Version is the host's OS version (e.g. the kernel version on Linux); Model names the host's
    /// OS and processor architecture, e.g. "Ubuntu 24.04.1 LTS X64".
    /// </summary>
    public class DeviceInfoImplementation : IDeviceInfo
    {
        public Platform Platform => Platform.Android;

        public string Version => Environment.OSVersion.Version.ToString();

        public string Model => $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}";
    }
}
