/*
 * Announces a file to the paired device under TagPairedDeviceFile, carrying its incident, file id,
 * name and creation time. These are set in the constructor but stay publicly settable.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.DevicePairing.Payloads
{
    using System;

    public class PairedDeviceFilePayload : PairedDeviceBaseSignalingPayload
    {
        public long IncidentId { get; set; }

        public Guid FileId { get; set; }

        public DateTime CreateDate { get; set; }

        public string FileName { get; set; }

        public PairedDeviceFilePayload(string receiverDeviceId, string senderDeviceId, long incidentId, Guid fileId, string fileName, DateTime createDate) :
            base(receiverDeviceId, senderDeviceId, TagPairedDeviceFile)
        {
            this.IncidentId = incidentId;
            this.FileId = fileId;
            this.CreateDate = createDate;
            this.FileName = fileName;
        }
    }
}
