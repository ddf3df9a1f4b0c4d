using Android.Content;
using Android.Util;
using Google.AR.Core;
using Google.AR.Core.Exceptions;
using Plugin.CurrentActivity;

namespace SelmeVex.TeleService.RequesterClient.Droid.Ar
{
    public static class ArCoreContextExtensions
    {
        private static readonly string TAG = "ARCore";

        /// <summary>
        /// Returns true only when the availability is supported and installed; an install request
        /// returns false so the caller retries later.
        /// </summary>
        public static bool IsArCoreSupportedAndUpToDate(this Context context)
        {
            // a device can either not support AR at all or it can support it, but need an additional update
            // this check is only supported for ARCore AR so the device has to support AR
            ArCoreApk.Availability availability = ArCoreApk.Instance.CheckAvailability(context);
            if (availability == ArCoreApk.Availability.SupportedApkTooOld || availability == ArCoreApk.Availability.SupportedNotInstalled)
            {
                try
                {
                    // request ARCore installation or update if needed
                    ArCoreApk.InstallStatus installStatus = ArCoreApk.Instance.RequestInstall(CrossCurrentActivity.Current.Activity, true);
                    if (installStatus == ArCoreApk.InstallStatus.InstallRequested)
                    {
                        Log.Error(TAG, "ARCore installation requested.");
                        return false;
                    }
                }
                catch (UnavailableException e)
                {
                    Log.Error(TAG, "ARCore not installed", e);
                    return false;
                }
            }

            // Transient Unknown states also return false, so a slow availability check reads as
            // unsupported.
            if (availability == ArCoreApk.Availability.UnsupportedDeviceNotCapable ||
                availability == ArCoreApk.Availability.UnknownError ||
                availability == ArCoreApk.Availability.UnknownChecking ||
                availability == ArCoreApk.Availability.UnknownTimedOut)
            {
                Log.Error(TAG, "ARCore is not supported on this device, ArCoreApk.checkAvailability() returned " + availability);
                return false;
            }

            // everything is set up and up to date
            return true;
        }
    }
}
