namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    /// <summary>
    /// Asks the open incident chat to send a text; an IncidentId of zero or less means the selected
    /// incident.
    /// </summary>
    public class SendTextMessage
    {
        public string Message { get; }

        public long IncidentId { get; }

        public SendTextMessage(string message, long incidentId)
        {
            Message = message;
            IncidentId = incidentId;
        }
    }
}
