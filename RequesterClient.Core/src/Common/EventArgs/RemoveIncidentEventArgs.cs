using System.Collections.Generic;

namespace SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs
{
    /// <summary>
    /// An incident was removed locally; RemainingIncidents is the cached list without it, and
    /// DidLeave tells whether the user left it on their own rather than losing access.
    /// </summary>
    public class RemoveIncidentEventArgs : System.EventArgs
    {
        public RemoveIncidentEventArgs(long incidentId, IList<Model.Incident.Incident> remainingIncidents, bool didLeave)
        {
            IncidentId = incidentId;
            RemainingIncidents = remainingIncidents;
            DidLeave = didLeave;
        }

        public long IncidentId { get; }

        public IList<Model.Incident.Incident> RemainingIncidents { get; }

        public bool DidLeave { get; }
    }
}
