/*
 * Incident transition actions, with Unknown as the zero default value.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public enum IncidentTransition
    {
        Unknown,
        Accept,
        Reopen,
        Close,
        Archive
    }
}
