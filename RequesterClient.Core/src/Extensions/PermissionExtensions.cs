using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace SelmeVex.TeleService.RequesterClient.Core.Extensions
{
    public static class PermissionExtensions
    {
        /// <summary>
        /// Ask whether given permission is available or not.
        /// If not we request it and try to authorize it.
        /// The permission is authorized, after that.
        /// </summary>
        /// <param name="permissionsPlugin"> <see cref="IPermissions"/>Plugin</param>
        /// <param name="permission"> <see cref="Permission"/></param>
        /// <returns>true if the permission is granted</returns>
        /// <remarks>Use only for Media permissions (camera, micro)</remarks>
        public static async Task<bool> AuthorizeMediaUse(
            this IPermissions permissionsPlugin,
            Permission permission)
        {
            // Skip the request dialog when the platform already reports the permission as granted.
            if (await permissionsPlugin.CheckPermissionStatusAsync(
                        permission) ==
                    PermissionStatus.Granted)
            {
                return true;
            }

            var results = await permissionsPlugin.RequestPermissionsAsync(
                    new[] { permission });
            // A missing entry in the result map counts as not granted.
            if (results.TryGetValue(permission, out PermissionStatus status))
            {
                // Always returns PermissionStatus.Unknown on Android
                if (status == PermissionStatus.Granted)
                {
                    return true;
                }
            }

            // Unlike TryAuthorizeMediaUse, an Unknown status here is reported as denied.
            return false;
        }

        /// <summary>
        /// Ask whether given permission is available or not.
        /// If not we request it and try to authorize it.
        /// The permission is authorized, after that.
        /// </summary>
        /// <param name="permissionsPlugin"> <see cref="IPermissions"/>Plugin</param>
        /// <param name="permission"> <see cref="Permission"/></param>
        /// <param name="dialogService">
        /// If the permission is permanently denied, the user can be prompted to
        /// visit the app settings
        /// </param>
        /// <returns>true if the permission is granted or its state is unknown</returns>
        /// <remarks>Use only for Media permissions (camera, micro)</remarks>
        public static async Task<bool> TryAuthorizeMediaUse(
            this IPermissions permissionsPlugin,
            Permission permission, IDialogService dialogService)
        {
            // Status is reused below, so if the request result holds no entry for the permission,
            // the checked status decides the outcome.
            var status = await permissionsPlugin.CheckPermissionStatusAsync(permission);
            if (status == PermissionStatus.Granted)
            {
                return true;
            }

            var results = await permissionsPlugin.RequestPermissionsAsync(
                    new[] { permission });
            if (results.TryGetValue(permission, out status))
            {
                // Always returns PermissionStatus.Unknown on Android
                if (status == PermissionStatus.Granted)
                {
                    return true;
                }
            }

            // Because Android reports Unknown after a request, callers on Android get true here
            // even when the user declined.
            if (status == PermissionStatus.Unknown)
            {
                return true; // we can't determine the permission state at this time, continue as if permission was granted
            }

            // Without a dialog service the app settings open directly; with one they open only
            // when the user picks the settings button.
            if ((dialogService != null && await dialogService.ShowTwoButtonDialog(
                GetPermissionMessage(permission), AppResources.PermissionRequiredPopupTitle, AppResources.ShowAppSettings)) || dialogService == null)
            {
                permissionsPlugin.OpenAppSettings();
            }

            // False is returned even after opening settings, since the user's choice there is not
            // known yet.
            return false;
        }

        /// <summary>
        /// Permissions other than camera and microphone fall back to a generic error text.
        /// </summary>
        private static string GetPermissionMessage(Permission permission)
        {
            switch (permission)
            {
                case Permission.Camera:
                    return AppResources.CameraPermissionRequiredPopupMessage;
                case Permission.Microphone:
                    return AppResources.MicrophonePermissionRequiredPopupMessage;
                default:
                    return AppResources.PermissionsError;
            }
        }
    }
}
