/*
 * Holds an error's code and description, read from the JSON fields "code" and "description" by
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace SelmeVex.TeleService.RequesterClient.Core.Service.Entities.Identity
{
    public class ErrorDescription
    {
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
