using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace Remote.Sdk.Models
{
    /// <summary>
    /// Body for a password change; both fields are always sent, a null one as JSON null.
    /// </summary>
    public class ChangePasswordViewModel
    {
        [JsonProperty(PropertyName = "oldPassword")]
        public string OldPassword { get; set; }

        [JsonProperty(PropertyName = "newPassword")]
        public string NewPassword { get; set; }
    }
}
