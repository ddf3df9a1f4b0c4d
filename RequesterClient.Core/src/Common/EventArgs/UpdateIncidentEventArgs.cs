using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.Common.EventArgs
{
    /// <summary>
    /// An incident after an update, with the profiles of its participants.
    /// </summary>
    public class UpdateIncidentEventArgs : System.EventArgs
    {
        public UpdateIncidentEventArgs(Model.Incident.Incident incident, IList<ProfileModel> incidentParticipants)
        {
            Incident = incident;
            IncidentParticipants = incidentParticipants;
        }

        public Model.Incident.Incident Incident { get; }

        public IList<ProfileModel> IncidentParticipants { get; }
    }
}
