using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    /// <summary>
    /// Sent after a contact was added, so the contact list can show it.
    /// </summary>
    public class ContactAddedMessage
    {
        public Contact Contact { get; }

        public ContactAddedMessage(Contact contact)
        {
            Contact = contact;
        }
    }
}
