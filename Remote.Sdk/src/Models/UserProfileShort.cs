/*
 * A reduced profile as camelCase JSON: id, name, images, type, status and realms, without company,
 * address or contact fields. Id, names and user type are Required.Always and throw when missing or
 * null on reading; enums travel as names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TeleService.Shared.Types;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    public class UserProfileShort
    {
        [JsonProperty(PropertyName = "id", Required = Required.Always)]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "firstName", Required = Required.Always)]
        public string FirstName { get; set; }

        [JsonProperty(PropertyName = "lastName", Required = Required.Always)]
        public string LastName { get; set; }

        /// <summary>
        /// Optional image strings, left out of the output when null.
        /// </summary>
        [JsonProperty(PropertyName = "profileImage", NullValueHandling = NullValueHandling.Ignore)]
        public string ProfileImage { get; set; }

        [JsonProperty(PropertyName = "profileImageThumbnail", NullValueHandling = NullValueHandling.Ignore)]
        public string ProfileImageThumbnail { get; set; }

        [JsonProperty(PropertyName = "userType", Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserType UserType { get; set; }

        /// <summary>
        /// Non-nullable enum, so a missing or null status leaves value 0 rather than failing.
        /// </summary>
        [JsonProperty(PropertyName = "status", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserStatus Status { get; set; }

        [JsonProperty(PropertyName = "statusMessage", NullValueHandling = NullValueHandling.Ignore)]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Null when absent rather than empty; an empty list is written as an empty array.
        /// </summary>
        [JsonProperty(PropertyName = "realmIds", NullValueHandling = NullValueHandling.Ignore)]
        public List<Guid> RealmIds { get; set; }
    }
}
