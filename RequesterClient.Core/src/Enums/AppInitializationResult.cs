/*
 * Lists the three outcomes of app initialization: success, error or unauthorized.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Enums
{
    public enum AppInitializationResult
    {
        Success,
        Error,
        Unauthorized
    }
}
