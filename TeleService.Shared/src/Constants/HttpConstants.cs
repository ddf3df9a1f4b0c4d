/*
 * Holds one constant: the HTTP header name carrying a tenant id.
 */
namespace TeleService.Shared.Constants
{
    public static class HttpConstants
    {
        public const string TenantIdHeader = "rfremote-tid";
    }
}
