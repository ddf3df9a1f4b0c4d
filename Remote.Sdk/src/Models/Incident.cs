using System;
using System.Collections.Generic;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// A support case as the business API sends it; the client wraps it in its own incident model.
    /// </summary>
    public class Incident
    {
        /// <summary>
        /// The numeric incident id, unlike the Guid user ids below.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public long Id { get; set; }

        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        [JsonProperty(PropertyName = "description", NullValueHandling = NullValueHandling.Ignore)]
        public string Description { get; set; }

        /// <summary>
        /// Not nullable: a missing value deserializes to DateTime's default instead of failing.
        /// </summary>
        [JsonProperty(PropertyName = "lastUpdated")]
        public DateTime LastUpdated { get; set; }

        [JsonProperty(PropertyName = "creator")]
        public Guid Creator { get; set; }

        [JsonProperty(PropertyName = "owner", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? Owner { get; set; }

        [JsonProperty(PropertyName = "realmId", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? RealmId { get; set; }

        /// <summary>
        /// Nullable, so a missing status stays null instead of taking the enum's default value.
        /// </summary>
        [JsonProperty(PropertyName = "status", NullValueHandling = NullValueHandling.Ignore)]
        public IncidentStatus? Status { get; set; }

        /// <summary>
        /// Null when the API omits them, and the same goes for participants; callers cannot rely on
        /// an empty list.
        /// </summary>
        [JsonProperty(PropertyName = "messages", NullValueHandling = NullValueHandling.Ignore)]
        public List<Message> Messages { get; set; }

        [JsonProperty(PropertyName = "participants", NullValueHandling = NullValueHandling.Ignore)]
        public List<Participant> Participants { get; set; }
    }
}
