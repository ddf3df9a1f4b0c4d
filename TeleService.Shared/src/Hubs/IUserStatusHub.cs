/*
 * Hub methods that report client or manual away state and read the current UserStatus.
 */
using System.Threading.Tasks;

using TeleService.Shared.Types;

namespace TeleService.Shared.Hubs
{
    public interface IUserStatusHub
    {
        Task UpdateClientAwayStatus(bool isAway);
        Task UpdateUserManualAwayStatus(bool isAway);
        Task<UserStatus> GetClientStatus();
    }
}
