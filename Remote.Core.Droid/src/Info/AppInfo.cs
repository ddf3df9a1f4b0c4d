/*
 * Reports the app version, build number and display name from the Android package manager and
 * application info. Each value is cached in a field after its first lookup.
 */
using Android.App;
using Android.Content.PM;
using SelmeVex.TeleService.RequesterClient.Core.Service;

namespace Remote.Core.Droid.Info
{
    public class AppInfo : IAppInfo
    {
        /// <summary>
        /// A null lookup result is not cached, so it is fetched again on the next read.
        /// </summary>
        private string versionNumber;
        private string buildNumber;
        private string appName;

        /// <summary>
        /// Gets the app version number.
        /// </summary>
        public string AppVersion =>
            (versionNumber = versionNumber ?? GetAppVersion())
                            + " ("
                            + (buildNumber = buildNumber ?? GetBuildNumber())
                            + ")";

        /// <summary>
        /// Gets the app version number formatted with semantic versioning.
        /// </summary>
        public string SemanticAppVersion => versionNumber = versionNumber ?? GetAppVersion();

        /// <summary>
        /// Gets the name of the app.
        /// </summary>
        public string AppName => appName = appName ?? GetAppName();

        private string GetAppVersion()
        {
            // VersionName and VersionCode combine in AppVersion; for example, 2.4.1 and 57 give
            // "2.4.1 (57)".
            string appVersion = Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0).VersionName;

            return appVersion;
        }

        private string GetBuildNumber()
        {
            // VersionCode is an integer and is turned into text for the parenthesised part of
            // AppVersion.
            var buildNumer = Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0).VersionCode;

            return buildNumer.ToString();
        }

        private string GetAppName()
        {
            int labelResource = Application.Context.ApplicationInfo.LabelRes;
            // A zero label resource means the label was set as literal text, which is read from
            // NonLocalizedLabel instead.
            if (labelResource != 0)
            {
                return Application.Context.GetString(labelResource);
            }

            return Application.Context.ApplicationInfo.NonLocalizedLabel.ToString();
        }
    }
}
