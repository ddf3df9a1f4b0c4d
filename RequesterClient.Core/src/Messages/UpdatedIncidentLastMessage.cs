/*
 * Carries a single MessageModel, set once in the constructor and read-only afterwards.
 */
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    public class UpdatedIncidentLastMessage
    {
        public MessageModel MessageModel { get; }

        public UpdatedIncidentLastMessage(MessageModel messageModel)
        {
            MessageModel = messageModel;
        }
    }
}
