/*
 * Carries which incident an incident page should open. One constructor takes a full incident and
 * whether to force the back button. The other takes only an id, wraps it in a stub incident and
 * flags that its details must still be fetched from the cache.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Incidents
{
    public class IncidentPageParameter
    {
        public Incident Incident { get; }
        public bool NeedsFetchFromCache { get; }
        public bool ForceShowbackButton { get; }

        public IncidentPageParameter(Incident incident, bool forceShowBackButton)
        {
            Incident = incident;
            ForceShowbackButton = forceShowBackButton;
        }
        
        public IncidentPageParameter(long incidentId)
        {
            Incident = new Incident
            {
                Id = incidentId
            };
            // ForceShowbackButton stays false on this path.
            NeedsFetchFromCache = true;
        }

        public override string ToString()
        {
            return $"{nameof(Incident)}: {Incident?.Id}, {nameof(ForceShowbackButton)}: {ForceShowbackButton}, {nameof(NeedsFetchFromCache)}: {NeedsFetchFromCache}";
        }
    }
}
