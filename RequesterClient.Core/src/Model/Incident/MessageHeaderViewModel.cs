/*
 * Header row for the chat list that shows a localized "today" label when Date falls on the current
 * local day, and otherwise the date in the culture's short date pattern.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Resources;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public class MessageHeaderViewModel : MessageViewModel
    {
        public MessageHeaderViewModel()
        {
        }

        public MessageHeaderViewModel(MessageModel messageModel)
            : base(messageModel)
        {
        }

        public DateTime Date { get; set; }

        public string DateFormatted
        {
            get
            {
                if (Date.Date == DateTime.Now.Date)
                {
                    return AppResources.TimeLabelToday;
                }

                return Date.ToString("d");
            }
        }
    }
}
