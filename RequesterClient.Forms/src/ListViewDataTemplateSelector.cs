/*
 * Chooses the cell template for each row of the shared list views, going by the row's view model
 * type. Chat rows also depend on their neighbour: IsCompact looks up the row in the ListView's
 * ItemsSource and compares its author with the row above, so same-author runs get the compact own
 * or other variant. Rows that match no known type fall through to the group header template. All
 * fourteen templates are built once per selector instance and returned as the same objects on
 * every call.
 */
using System.Collections;
using SelmeVex.TeleService.RequesterClient.Core.Model.Contacts;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.MainPage;
using SelmeVex.TeleService.RequesterClient.Forms.Views.CellViews;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms
{
    /// <summary>
    /// Picks the cell for the shared list views: chat rows (date header, status line, own and
    /// other messages and files, compact when the previous row has the same author), incident
    /// rows, contact rows, incident participant rows and group headers. The templates are created
    /// once and reused.
    /// </summary>
    public class ListViewDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Built once here so that each call only returns an existing template and never allocates
        /// one.
        /// </summary>
        private readonly DataTemplate chatHeaderTemplate = new DataTemplate(typeof(ChatViewHeaderTemplate));
        private readonly DataTemplate notificationMessageTemplate = new DataTemplate(typeof(ChatViewNotificationMessageTemplate));
        private readonly DataTemplate mineMessageTemplate = new DataTemplate(typeof(ChatViewMineMessageTemplate));
        private readonly DataTemplate mineMessageCompactTemplate = new DataTemplate(typeof(ChatViewMineMessageCompactTemplate));
        private readonly DataTemplate theirsMessageTemplate = new DataTemplate(typeof(ChatViewTheirsMessageTemplate));
        private readonly DataTemplate theirsMessageCompactTemplate = new DataTemplate(typeof(ChatViewTheirsMessageCompactTemplate));
        private readonly DataTemplate mineFileTemplate = new DataTemplate(typeof(ChatViewMineFileTemplate));
        private readonly DataTemplate mineFileCompactTemplate = new DataTemplate(typeof(ChatViewMineFileCompactTemplate));
        private readonly DataTemplate theirsFileTemplate = new DataTemplate(typeof(ChatViewTheirsFileTemplate));
        private readonly DataTemplate theirsFileCompactTemplate = new DataTemplate(typeof(ChatViewTheirsFileCompactTemplate));
        private readonly DataTemplate incidentTemplate = new DataTemplate(typeof(IncidentListviewItemTemplate));
        private readonly DataTemplate contactTemplate = new DataTemplate(typeof(ContactListviewItemTemplate));
        private readonly DataTemplate participantTemplate = new DataTemplate(typeof(IncidentParticipantTemplate));
        private readonly DataTemplate groupHeaderTemplate = new DataTemplate(typeof(DefaultListViewHeaderItemTemplate));

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The header, status and file cases come before the plain MessageViewModel case, so
            // that the more specific row types win over the general message case.
            switch (item)
            {
                case MessageHeaderViewModel _:
                    return chatHeaderTemplate;
                case StatusMessageViewModel _:
                    return notificationMessageTemplate;
                case MessageFileViewModel file:
                    var isFileCompact = IsCompact(file, container);
                    // Comparing with true treats a missing Model as not mine, so such a row gets
                    // the other-author template.
                    if (file.Model?.IsMine == true)
                    {
                        return isFileCompact ? mineFileCompactTemplate : mineFileTemplate;
                    }

                    return isFileCompact ? theirsFileCompactTemplate : theirsFileTemplate;
                case MessageViewModel message:
                    var isCompact = IsCompact(message, container);
                    if (message.Model?.IsMine == true)
                    {
                        return isCompact ? mineMessageCompactTemplate : mineMessageTemplate;
                    }

                    return isCompact ? theirsMessageCompactTemplate : theirsMessageTemplate;
                case IncidentListViewItem _:
                    return incidentTemplate;
                case ContactListViewItem _:
                    return contactTemplate;
                case ProfileModelListViewItem _:
                    return participantTemplate;
                // Anything unmatched, null included, gets the group header.
                default:
                    return groupHeaderTemplate;
            }
        }

        /// <summary>
        /// A message is compact when the row above it is a message or file of the same author.
        /// </summary>
        private static bool IsCompact(MessageViewModel message, BindableObject container)
        {
            // Without a ListView whose ItemsSource is an IList the neighbour can't be found, so
            // the full template is used.
            if (!((container as ListView)?.ItemsSource is IList items))
            {
                return false;
            }

            // IndexOf gives -1 when the row is not in the list and 0 for the first row; neither
            // has a row above, so both give the full template.
            var index = items.IndexOf(message);
            if (index <= 0)
            {
                return false;
            }

            // A header, a status line or a row of another type breaks the run, so the next message
            // shows in full again.
            var previous = items[index - 1] as MessageViewModel;
            if (previous == null || previous is MessageHeaderViewModel || previous is StatusMessageViewModel)
            {
                return false;
            }

            // Example: two messages in a row with the same Author give the full template for the
            // first and the compact one for the second; if either Model is null the row is not
            // compact.
            return previous.Model != null && message.Model != null && previous.Model.Author == message.Model.Author;
        }
    }
}
