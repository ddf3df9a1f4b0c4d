namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    /// <summary>
    /// Carries a newly created incident to the incident lists.
    /// </summary>
    public class IncidentCreatedMessage
    {
        public Model.Incident.Incident Incident { get; }

        public IncidentCreatedMessage(Model.Incident.Incident incident)
        {
            Incident = incident;
        }
    }
}
