using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Manager;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    /// <summary>
    /// The chat list: messages ordered oldest first by local creation time, each day introduced by
    /// a date header. Adding, removing and clearing run on the main thread, because the list is
    /// bound to the UI.
    /// </summary>
    public class MessagesCollection : ObservableCollection<MessageViewModel>
    {
        private readonly IDeviceManager deviceManager;

        public MessagesCollection(IDeviceManager deviceManager)
        {
            this.deviceManager = deviceManager;
        }

        /// <summary>
        /// Sorts each message into place, so older pages end up above the shown messages and new
        /// ones below. Items already in the list are not skipped. The task completes once they are
        /// in the list.
        /// </summary>
        public Task AddRange(IEnumerable<MessageViewModel> messages)
        {
            var newMessages = messages?.ToList();
            if (newMessages == null || newMessages.Count == 0)
            {
                return Task.CompletedTask;
            }

            return deviceManager.InvokeOnMainThreadAsync(() =>
            {
                foreach (var message in newMessages)
                {
                    InsertSorted(message);
                }
            });
        }

        /// <summary>
        /// Removes the message, and its date header when no other message of that day is left.
        /// </summary>
        public void RemoveMessage(MessageViewModel message)
        {
            deviceManager.InvokeOnMainThread(() =>
            {
                var index = IndexOf(message);
                if (index < 0)
                {
                    return;
                }

                RemoveAt(index);

                var headerIndex = index - 1;
                if (headerIndex >= 0 && this[headerIndex] is MessageHeaderViewModel &&
                    (index == Count || this[index] is MessageHeaderViewModel))
                {
                    RemoveAt(headerIndex);
                }
            });
        }

        protected override void ClearItems()
        {
            deviceManager.InvokeOnMainThread(() => base.ClearItems());
        }

        private void InsertSorted(MessageViewModel message)
        {
            var createDate = message.LocalCreateDate;
            var day = createDate.Date;

            var headerIndex = IndexOfHeader(day);
            if (headerIndex < 0)
            {
                // New day: the header and the message go before the first later day.
                var index = 0;
                while (index < Count && !(this[index] is MessageHeaderViewModel header && header.Date > day))
                {
                    index++;
                }

                InsertItem(index, new MessageHeaderViewModel(message.Model) { Date = day });
                InsertItem(index + 1, message);
                return;
            }

            // Within the day, after every message that is not newer.
            var position = headerIndex + 1;
            while (position < Count && !(this[position] is MessageHeaderViewModel) && this[position].LocalCreateDate <= createDate)
            {
                position++;
            }

            InsertItem(position, message);
        }

        private int IndexOfHeader(DateTime day)
        {
            for (var i = 0; i < Count; i++)
            {
                if (this[i] is MessageHeaderViewModel header && header.Date == day)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
