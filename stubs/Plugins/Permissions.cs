// Stand-in for Plugin.Permissions 3.x, enum API (not served here): the permission answers come from the device.
// Seam: PermissionsImplementation.CheckStatusHook / RequestHook / OpenAppSettingsHook (set by the Android device stand-in); no hook = Granted, nothing to open.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Camera,
        Microphone,
        Photos
    }

    public enum PermissionStatus
    {
        Denied,
        Granted,
        Unknown
    }

    public interface IPermissions
    {
        Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);

        /// <summary>
        /// Asks the user for the permissions; the result holds one entry per requested permission.
        /// </summary>
        Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);

        /// <summary>
        /// Opens the app's page in the system settings; false if there is none to open.
        /// </summary>
        bool OpenAppSettings();
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static IPermissions Current => PermissionsImplementation.Current;
    }

    /// <summary>
    /// Without a device hook every permission counts as already granted (as on a device where
    /// the user allowed them before), so the app never shows its permission dialogs. A request
    /// without <see cref="RequestHook"/> asks nobody and reports the checked status.
    /// </summary>
    public class PermissionsImplementation : IPermissions
    {
        private static readonly Lazy<PermissionsImplementation> implementation = new Lazy<PermissionsImplementation>(() => new PermissionsImplementation());

        public static PermissionsImplementation Current => implementation.Value;

        /// <summary>
        /// The device's current status of a permission.
        /// </summary>
        public static Func<Permission, PermissionStatus> CheckStatusHook { get; set; }

        /// <summary>
        /// Asks the device user for one permission and completes with the answer.
        /// </summary>
        public static Func<Permission, Task<PermissionStatus>> RequestHook { get; set; }

        /// <summary>
        /// Opens the app's settings page on the device; returns whether it was opened.
        /// </summary>
        public static Func<bool> OpenAppSettingsHook { get; set; }

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(CheckStatusHook?.Invoke(permission) ?? PermissionStatus.Granted);
        }

        public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions)
            {
                results[permission] = RequestHook != null
                    ? await RequestHook(permission)
                    : await CheckPermissionStatusAsync(permission);
            }

            return results;
        }

        public bool OpenAppSettings()
        {
            return OpenAppSettingsHook?.Invoke() ?? false;
        }

        /// <summary>
        /// Called by the Android activity with the platform's answer. The answers reach this
        /// stand-in through <see cref="RequestHook"/> instead, so nothing is done here.
        /// </summary>
        public void OnRequestPermissionsResult<TGrantResult>(int requestCode, string[] permissions, TGrantResult[] grantResults)
        {
        }
    }
}
