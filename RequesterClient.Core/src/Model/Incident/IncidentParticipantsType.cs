/*
 * Classifies an incident by participant count, with None as the zero default.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public enum IncidentParticipantsType
    {
        None,
        Unassigned,  // 0 Participants
        OneToOne,    // 1 Participants
        Group        // mehr als 2
    }
}
