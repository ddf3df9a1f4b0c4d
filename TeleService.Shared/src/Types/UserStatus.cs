/*
 * User presence values stored as short; user_away, Idle, InAudioCall and InRemoteCall are aliases
 * sharing Away, Inactive, InCall and InConference.
 */
namespace TeleService.Shared.Types
{
    public enum UserStatus : short
    {
        Available = 1,
        Away = 2,
        InCall = 3,
        ManualAway = 4,
        InCallAway = 5,
        Offline = 6,
        Inactive = 7,
        InConference = 8,
        user_away = Away,
        Idle = Inactive,
        InAudioCall = InCall,
        InRemoteCall = InConference
    }
}
