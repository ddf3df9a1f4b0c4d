/*
 * Carries a file name and incident ids for navigating to a media edit page; FileIncidentId falls
 * back to IncidentId when zero or less is given, so ("a.jpg", 7) gives 7 for both.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media
{
    public class MediaEditPageParameter
    {
        public MediaEditPageParameter(string filename, long incidentId, long fileIncidentId = 0)
        {
            Filename = filename;
            IncidentId = incidentId;
            FileIncidentId = fileIncidentId > 0 ? fileIncidentId : incidentId;
        }

        public string Filename { get; }
        public long IncidentId { get; }
        public long FileIncidentId { get; }

        public override string ToString()
        {
            return $"{nameof(IncidentId)}: {IncidentId}, {nameof(Filename)}: {Filename}, {nameof(FileIncidentId)}: {FileIncidentId}";
        }
    }
}
