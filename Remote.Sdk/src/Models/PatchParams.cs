using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// One JSON Patch operation (op, path, value).
    /// </summary>
    public class PatchParams
    {
        [JsonProperty(PropertyName = "op")]
        public string Op { get; set; }

        [JsonProperty(PropertyName = "path")]
        public string Path { get; set; }

        [JsonProperty(PropertyName = "value")]
        public object Value { get; set; }
    }
}
