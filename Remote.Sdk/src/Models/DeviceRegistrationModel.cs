using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// Registers this device's push channels with the business API.
    /// </summary>
    public class DeviceRegistrationModel
    {
        /// <summary>
        /// Always sent. The channel handles and the app id are dropped from the JSON when null, so
        /// a registration may carry only one of the handles.
        /// </summary>
        [JsonProperty(PropertyName = "platform")]
        public PlatformNotificationServiceType Platform { get; set; }

        [JsonProperty(PropertyName = "pnsChannelHandle", NullValueHandling = NullValueHandling.Ignore)]
        public string PnsChannelHandle { get; set; }

        [JsonProperty(PropertyName = "voipChannelHandle", NullValueHandling = NullValueHandling.Ignore)]
        public string VoipChannelHandle { get; set; }

        [JsonProperty(PropertyName = "appId", NullValueHandling = NullValueHandling.Ignore)]
        public string AppId { get; set; }
    }
}
