/*
 * A full user record as camelCase JSON: ids, contact and company details, role, type, status and
 * realm membership. UserType and Status go through StringEnumConverter, so they appear as enum
 * names, not numbers. Required.Always fields make Newtonsoft.Json throw when missing or null, and
 * the rest are optional.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TeleService.Shared.Types;

// ReSharper disable InconsistentNaming

namespace Remote.Sdk.Models
{
    public class User
    {
        /// <summary>
        /// Not required and non-nullable, so an absent or null id leaves the default value in
        /// place, and the id is always written.
        /// </summary>
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "accountId", Required = Required.Always)]
        public Guid AccountId { get; set; }

        [JsonProperty(PropertyName = "email", Required = Required.Always)]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "firstName", Required = Required.Always)]
        public string FirstName { get; set; }

        [JsonProperty(PropertyName = "lastName", Required = Required.Always)]
        public string LastName { get; set; }

        [JsonProperty(PropertyName = "company", Required = Required.Always)]
        public string Company { get; set; }

        [JsonProperty(PropertyName = "companyStreet", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyStreet { get; set; }

        [JsonProperty(PropertyName = "companyStreetNumber", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyStreetNumber { get; set; }

        [JsonProperty(PropertyName = "companyPostalCode", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyPostalCode { get; set; }

        [JsonProperty(PropertyName = "companyCity", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyCity { get; set; }

        [JsonProperty(PropertyName = "companyCountry", NullValueHandling = NullValueHandling.Ignore)]
        public string CompanyCountry { get; set; }

        /// <summary>
        /// Required.Always rejects a missing key or a null; any integer value is accepted.
        /// </summary>
        [JsonProperty(PropertyName = "userRoleId", Required = Required.Always)]
        public int UserRoleId { get; set; }

        [JsonProperty(PropertyName = "userType", Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserType UserType { get; set; }

        /// <summary>
        /// Image fields are plain strings whose content is not checked here.
        /// </summary>
        [JsonProperty(PropertyName = "profileImage", NullValueHandling = NullValueHandling.Ignore)]
        public string ProfileImage { get; set; }

        [JsonProperty(PropertyName = "profileImageThumbnail", NullValueHandling = NullValueHandling.Ignore)]
        public string ProfileImageThumbnail { get; set; }

        /// <summary>
        /// Non-nullable enum, so a missing or null status leaves value 0 and is always written on
        /// output.
        /// </summary>
        [JsonProperty(PropertyName = "status", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserStatus Status { get; set; }

        [JsonProperty(PropertyName = "statusMessage", NullValueHandling = NullValueHandling.Ignore)]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Nullable, so an absent isEnabled stays null instead of reading as false.
        /// </summary>
        [JsonProperty(PropertyName = "isEnabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsEnabled { get; set; }

        [JsonProperty(PropertyName = "phoneNumber", Required = Required.Always)]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Null when the key is absent; an empty list is written as an empty array.
        /// </summary>
        [JsonProperty(PropertyName = "realmIds", NullValueHandling = NullValueHandling.Ignore)]
        public List<Guid> RealmIds { get; set; }
    }
}
