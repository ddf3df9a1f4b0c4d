/*
 * User activity states; Undefined is 0, so an unset value reads Undefined.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Enums
{
    public enum UsersActivityState
    {
        Undefined,
        Active,
        Inactive
    }
}
