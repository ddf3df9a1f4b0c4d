using System;
using Remote.Sdk.Models;
using SelmeVex.TeleService.RequesterClient.Core.Manager;

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Push registration sent to the business API, with the platform taken from the device; the
    /// channel handles and app id are set by the caller.
    /// </summary>
    public class DeviceRegistrationModel : Remote.Sdk.Models.DeviceRegistrationModel
    {
        /// <summary>
        /// Throws on a platform without a push notification service.
        /// </summary>
        public DeviceRegistrationModel(IDeviceManager deviceManager)
        {
            Platform = GetPlatform(deviceManager);
        }

        private static PlatformNotificationServiceType GetPlatform(IDeviceManager deviceManager)
        {
            if (deviceManager.IsIOS)
            {
                return PlatformNotificationServiceType.Apns;
            }

            if (deviceManager.IsAndroid)
            {
                return PlatformNotificationServiceType.Gcm;
            }

            if (deviceManager.IsUWP)
            {
                return PlatformNotificationServiceType.Wns;
            }

            throw new PlatformNotSupportedException("No push notification service for this platform.");
        }
    }
}
