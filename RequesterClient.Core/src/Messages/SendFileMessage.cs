namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    /// <summary>
    /// Asks the open incident chat to upload the file at the given path to the given incident.
    /// </summary>
    public class SendFileMessage
    {
        public string AbsoluteFilePath { get; }

        public long IncidentId { get; }

        public SendFileMessage(string absoluteFilePath, long incidentId)
        {
            AbsoluteFilePath = absoluteFilePath;
            IncidentId = incidentId;
        }
    }
}
