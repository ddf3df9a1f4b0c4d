/*
 * Treats CompanyAdmin and every UserType value ordered above it as admin.
 */
using TeleService.Shared.Types;

namespace SelmeVex.TeleService.RequesterClient.Core.Extensions
{
    public static class UserTypeExtensions
    {
        public static bool IsAdmin(this UserType userType)
        {
            return userType >= UserType.CompanyAdmin;
        }
    }
}
