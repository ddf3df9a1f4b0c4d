/*
 * Wraps an ICE server reply whose JSON uses "v" for content and "s" for status; Content nests a
 * single IceServers object.
 */
using Newtonsoft.Json;

namespace TeleService.Shared.ApiModel.Ice
{
    public class IceServersResponse
    {
        [JsonProperty("v")]
        public Content Content { get; set; }

        [JsonProperty("s")]
        public string Status { get; set; }
    }

    public class Content
    {
        [JsonProperty("iceServers")]
        public IceServers IceServers { get; set; }
    }

}
