/*
 * Incident statuses, Open through Archived, with Unknown as the zero default.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public enum IncidentStatus
    {
        Unknown,
        Open,
        InProgress,
        Closed,
        Archived
    }
}
