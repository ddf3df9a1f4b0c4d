using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// Both fields are always sent; a null content goes out as JSON null.
    /// </summary>
    public class IncidentMessageParameters
    {
        [JsonProperty(PropertyName = "type")]
        public MessageType Type { get; set; }

        [JsonProperty(PropertyName = "content")]
        public string Content { get; set; }
    }
}
