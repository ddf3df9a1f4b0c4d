using System;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// Every field is nullable and omitted from the JSON when null, so a partly filled instance
    /// serializes only the fields that are set.
    /// </summary>
    public class FileMetadata
    {
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? Id { get; set; }

        [JsonProperty(PropertyName = "thumbnailId", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? ThumbnailId { get; set; }

        [JsonProperty(PropertyName = "fileName", NullValueHandling = NullValueHandling.Ignore)]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "mimeType", NullValueHandling = NullValueHandling.Ignore)]
        public string MimeType { get; set; }

        /// <summary>
        /// A long, so sizes beyond the int range fit.
        /// </summary>
        [JsonProperty(PropertyName = "size", NullValueHandling = NullValueHandling.Ignore)]
        public long? Size { get; set; }
    }
}
