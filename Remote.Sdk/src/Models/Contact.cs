using System;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// An entry of the user's contact list; the contact's profile is fetched by ContactUserId.
    /// </summary>
    public class Contact
    {
        [JsonProperty(PropertyName = "contactUserId")]
        public Guid ContactUserId { get; set; }

        [JsonProperty(PropertyName = "isFavorite")]
        public bool IsFavorite { get; set; }
    }
}
