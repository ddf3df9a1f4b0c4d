using System;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// Creator is a non-nullable Guid, so it is always sent; owner and realm are left out of the
    /// JSON when null.
    /// </summary>
    public class CreateIncidentViewModel
    {
        [JsonProperty(PropertyName = "creator")]
        public Guid Creator { get; set; }

        [JsonProperty(PropertyName = "owner", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? Owner { get; set; }

        [JsonProperty(PropertyName = "realmId", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? RealmId { get; set; }

        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }
    }
}
