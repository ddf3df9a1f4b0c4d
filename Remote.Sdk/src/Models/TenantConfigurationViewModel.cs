/*
 * Tenant configuration settings mapped to camelCase JSON keys with Newtonsoft.Json. Every property
 * is nullable and carries NullValueHandling.Ignore, so serializing writes only the values that
 * were set, and a JSON null on reading leaves the property null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
// ReSharper disable InconsistentNaming

namespace Remote.Sdk.Models
{
    public class TenantConfigurationViewModel
    {
        /// <summary>
        /// Nullable value types let an absent key read as null rather than 0 or false.
        /// </summary>
        [JsonProperty(PropertyName = "tenantId", NullValueHandling = NullValueHandling.Ignore)]
        public int? TenantId { get; set; }

        [JsonProperty(PropertyName = "tenantName", NullValueHandling = NullValueHandling.Ignore)]
        public string TenantName { get; set; }

        [JsonProperty(PropertyName = "maxParticipantsPerIncident", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxParticipantsPerIncident { get; set; }

        [JsonProperty(PropertyName = "maxParticipantsPerCall", NullValueHandling = NullValueHandling.Ignore)]
        public int? MaxParticipantsPerCall { get; set; }

        [JsonProperty(PropertyName = "createIncidentOnContactAdd", NullValueHandling = NullValueHandling.Ignore)]
        public bool? CreateIncidentOnContactAdd { get; set; }

        /// <summary>
        /// A null list omits the key, while an empty list is written as an empty array.
        /// </summary>
        [JsonProperty(PropertyName = "rolesToNotifyOnIncidentCreated", NullValueHandling = NullValueHandling.Ignore)]
        public List<int> RolesToNotifyOnIncidentCreated { get; set; }

        [JsonProperty(PropertyName = "multiBrandEnabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? MultiBrandEnabled { get; set; }

        [JsonProperty(PropertyName = "licensePackage", NullValueHandling = NullValueHandling.Ignore)]
        public string LicensePackage { get; set; }

        /// <summary>
        /// Experts and Technicians are plain counts with no range check here; null means the key
        /// was absent.
        /// </summary>
        [JsonProperty(PropertyName = "experts", NullValueHandling = NullValueHandling.Ignore)]
        public int? Experts { get; set; }

        [JsonProperty(PropertyName = "technicians", NullValueHandling = NullValueHandling.Ignore)]
        public int? Technicians { get; set; }
    }

}
