/*
 * Makes one contact list row by passing the contact, its tap and submenu handlers, and whether the
 * submenu shows, straight to ListViewItem.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Contacts
{
    public class ContactListViewItem : ListViewItem<Contact>
    {
        public ContactListViewItem(Contact model, Func<Contact, Task> selectedAction, Func<Contact, Task> subMenuAction, bool isSubmenuVisible = true)
            : base(model, selectedAction, subMenuAction, isSubmenuVisible)
        {
        }

        /// <summary>
        /// Takes ready commands instead of async delegates; the submenu shows unless false is
        /// passed.
        /// </summary>
        public ContactListViewItem(Contact model, BaseSafeCommandAsync selectedCommand, BaseSafeCommandAsync subMenuCommand, bool isSubmenuVisible = true)
            : base(model, selectedCommand, subMenuCommand, isSubmenuVisible)
        {
        }
    }
}
