using System;
using System.Collections.Generic;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// Body of the incident search: only incidents that have all of these participants.
    /// </summary>
    public class IncidentFilter
    {
        [JsonProperty(PropertyName = "participantIds", NullValueHandling = NullValueHandling.Ignore)]
        public List<Guid> ParticipantIds { get; set; }
    }
}
