/*
 * User id, permissions and user type as camelCase JSON; all three are Required.Always, so reading
 * throws if any is missing or null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TeleService.Shared.Types;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    public class UserTokenInfo
    {
        [JsonProperty(PropertyName = "userId", Required = Required.Always)]
        public Guid UserId { get; set; }

        /// <summary>
        /// Kept as one string; no parsing happens here.
        /// </summary>
        [JsonProperty(PropertyName = "permissions", Required = Required.Always)]
        public string Permissions { get; set; }

        [JsonProperty(PropertyName = "userType", Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserType UserType { get; set; }
    }
}
