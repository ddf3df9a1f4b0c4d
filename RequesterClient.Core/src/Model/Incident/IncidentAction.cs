/*
 * Incident actions; View and Reply share the values of UnreadMessage and ReadMessage.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public enum IncidentAction
    {
        Default,
        ReadMessage,
        UnreadMessage,
        View = UnreadMessage,
        Reply = ReadMessage,
        Resolved,
    }
}
