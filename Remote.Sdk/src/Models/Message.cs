using System;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// One entry of an incident's chat. For a file message, Content holds the file id and
    /// FileMetadata describes the file.
    /// </summary>
    public class Message
    {
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public long? Id { get; set; }

        [JsonProperty(PropertyName = "incidentId")]
        public long IncidentId { get; set; }

        [JsonProperty(PropertyName = "author")]
        public Guid Author { get; set; }

        [JsonProperty(PropertyName = "content", NullValueHandling = NullValueHandling.Ignore)]
        public string Content { get; set; }

        [JsonProperty(PropertyName = "created")]
        public DateTime Created { get; set; }

        [JsonProperty(PropertyName = "messageType")]
        public MessageType MessageType { get; set; }

        [JsonProperty(PropertyName = "fileMetadata", NullValueHandling = NullValueHandling.Ignore)]
        public FileMetadata FileMetadata { get; set; }
    }
}
