using System.Text;
using IdentityModel;
using Newtonsoft.Json.Linq;

namespace SelmeVex.TeleService.RequesterClient.Core.Utils
{
    /// <summary>
    /// Reads claims from a JWT access token without validating it; the token is only inspected
    /// locally, the server validates it on every request.
    /// </summary>
    public static class JwtUtils
    {
        /// <summary>
        /// Returns the claim from the token's payload as a string, e.g. "exp" gives the Unix
        /// seconds as text; null when the claim is absent. Throws when the token is not a JWT.
        /// </summary>
        public static string GetValueFromAccessToken(string token, string claim)
        {
            // header.payload.signature; the payload is base64url-encoded JSON.
            var payload = token.Split('.')[1];
            var json = Encoding.UTF8.GetString(Base64Url.Decode(payload));
            return JObject.Parse(json)[claim]?.ToString();
        }
    }
}
