/*
 * Tenant id and name, read and written under the tenantId and tenantName keys.
 */
using Newtonsoft.Json;
// ReSharper disable InconsistentNaming

namespace Remote.Sdk.Models
{
    public class TenantInfo
    {
        /// <summary>
        /// Non-nullable, so a missing or null tenantId leaves 0.
        /// </summary>
        [JsonProperty(PropertyName = "tenantId", NullValueHandling = NullValueHandling.Ignore)]
        public int TenantId { get; set; }

        [JsonProperty(PropertyName = "tenantName", NullValueHandling = NullValueHandling.Ignore)]
        public string TenantName { get; set; }
    }

}
