using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;

namespace SelmeVex.TeleService.RequesterClient.Core.Messages
{
    /// <summary>
    /// Sent after a contact's favourite flag changed, so the contact list can regroup it.
    /// </summary>
    public class ContactFavouriteChangedMessage
    {
        public Contact Contact { get; }

        public ContactFavouriteChangedMessage(Contact contact)
        {
            Contact = contact;
        }
    }
}
