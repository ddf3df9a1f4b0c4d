/*
 * Incident submenu choices; zero is Unknown, so an unset field reads Unknown.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    public enum IncidentSubMenuSelection
    {
        Unknown = 0,

        Files = 1,
        Details = 2,
        Participants = 3
    }
}
