using System;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    public class Participant
    {
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Id of the last message this participant has read; null when none was read.
        /// </summary>
        [JsonProperty(PropertyName = "lastMessageRead", NullValueHandling = NullValueHandling.Ignore)]
        public long? LastMessageRead { get; set; }
    }
}
