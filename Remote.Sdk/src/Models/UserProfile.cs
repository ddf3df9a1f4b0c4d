/*
 * A user profile as camelCase JSON, with name, company and address, contact, image, type, status
 * and realm fields. Compared with User, it has no account, role or enabled fields, and company and
 * email are optional here while phone number stays required. Enums are written as names through
 * StringEnumConverter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TeleService.Shared.Types;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    public class UserProfile
    {
        /// <summary>
        /// Unlike User.Id, this id is Required.Always, so a profile without one fails to
        /// deserialize.
        /// </summary>
        [JsonProperty(PropertyName = "id", Required = Required.Always)]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "firstName", Required = Required.Always)]
        public string FirstName { get; set; }

        [JsonProperty(PropertyName = "lastName", Required = Required.Always)]
        public string LastName { get; set; }

        /// <summary>
        /// Optional here though required on User, so a profile without a company still reads.
        /// </summary>
        [JsonProperty(PropertyName = "company", NullValueHandling = NullValueHandling.Ignore )]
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
        /// Optional, so profiles without an email deserialize.
        /// </summary>
        [JsonProperty(PropertyName = "email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }

        /// <summary>
        /// Still Required.Always, so a null phone number makes reading or writing throw.
        /// </summary>
        [JsonProperty(PropertyName = "phoneNumber", Required = Required.Always)]
        public string PhoneNumber { get; set; }

        [JsonProperty(PropertyName = "profileImage", NullValueHandling = NullValueHandling.Ignore)]
        public string ProfileImage { get; set; }

        [JsonProperty(PropertyName = "profileImageThumbnail", NullValueHandling = NullValueHandling.Ignore)]
        public string ProfileImageThumbnail { get; set; }

        [JsonProperty(PropertyName = "userType", Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserType UserType { get; set; }

        /// <summary>
        /// Non-nullable enum, so a missing or null status keeps value 0 and is always written out.
        /// </summary>
        [JsonProperty(PropertyName = "status", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public UserStatus Status { get; set; }

        [JsonProperty(PropertyName = "statusMessage", NullValueHandling = NullValueHandling.Ignore)]
        public string StatusMessage { get; set; }

        /// <summary>
        /// Stays null when the key is absent, not an empty list.
        /// </summary>
        [JsonProperty(PropertyName = "realmIds", NullValueHandling = NullValueHandling.Ignore)]
        public List<Guid> RealmIds { get; set; }
    }

}
