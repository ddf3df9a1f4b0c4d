/*
 * Holds one ICE server entry as JSON maps it: username, URL list and credential bind to lowercase
 * JSON names, while Expiration has no JsonProperty attribute.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TeleService.Shared.ApiModel.Ice
{
    public class IceServers
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("urls")]
        public List<string> Urls { get; set; }

        [JsonProperty("credential")]
        public string Credential { get; set; }

        /// <summary>
        /// Expiration dateTime
        /// </summary>
        public DateTime Expiration { get; set; }
    }
}
