/*
 * Participant submenu choices; an unset value is zero, which is Unknown.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    public enum ParticipantSubMenuSelection
    {
        Unknown = 0,

        Remove = 1,
        Handover = 2
    }
}
