using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// Both fields are always sent; a null one goes out as JSON null.
    /// </summary>
    public class RegisterViewModel
    {
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }
    }
}
