/*
 * Database record for a stored media file, keyed by a Guid. The incident reference, media type and
 * MIME type are not persisted; the last two are recomputed from Name on every read, and the
 * incident is attached only through SetIncident.
 */
using System;
using System.IO;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SQLite;

namespace SelmeVex.TeleService.RequesterClient.Core.FileAccess
{
    public class File : IStorableModel<Guid>, IStorableModel
    {
        /// <summary>
        /// The id (of the DB object).
        /// </summary>
        public Guid Id { get; set; }
        
        public long IncidentId { get; set; }
        [Ignore]
        public Incident Incident { get; private set; }
        
        public string Name { get; set; }
        
        public DateTime CreateDate { get; set; }
        [Ignore]
        public MediaType MediaType => GetMediaType(this);
        [Ignore]
        public string MimeType => MimeTypes.GetMimeType(this.Name);

        public File()
        {
        }

        public File(string filename, long incidentId, DateTime createDate)
        {
            Name = filename;
            IncidentId = incidentId;
            CreateDate = createDate;
        }
        
        /// <summary>
        /// Stamps the creation time with the current UTC time.
        /// </summary>
        public File(string name, long incidentId) : this(name, incidentId, DateTime.UtcNow)
        {
        }

        public static MediaType GetMediaType(File mediaFile)
        {
            if (mediaFile == null)
            {
                return MediaType.Undefined;
            }

            return GetMediaType(mediaFile.MimeType);
        }
        
        public static MediaType GetMediaType(string mimeType)
        {
            // Substring match, so any MIME type containing image or video is classified that way;
            // a null string throws here.
            if (mimeType.Contains("image"))
            {
                return MediaType.Image;
            }
            if (mimeType.Contains("video"))
            {
                return MediaType.Video;
            }
            return MediaType.Undefined;
        }

        internal void SetIncident(Incident incident)
        {
            // Accepts only an incident whose Id equals IncidentId. A null incident never matches,
            // because its Id compares as null against the stored value.
            if (incident?.Id != IncidentId)
            {
                throw new ArgumentException($"Set Incident ID '{incident?.Id}' does not match expected ID '{IncidentId}'", nameof(incident));
            }
            Incident = incident;
        }
    }

}
