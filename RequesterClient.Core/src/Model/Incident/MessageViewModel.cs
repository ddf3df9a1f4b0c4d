using System;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    /// <summary>
    /// One row of the chat list showing a text message; subclasses show files, status lines and
    /// date headers.
    /// </summary>
    public class MessageViewModel : SafeObservableObject
    {
        protected MessageViewModel()
        {
        }

        public MessageViewModel(MessageModel model)
        {
            Model = model;
        }

        public MessageModel Model { get; }

        /// <summary>
        /// The message content with the HTML entities the sender escaped turned back into text.
        /// </summary>
        public string Content => Model?.Content?
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&quot;", "\"")
            .Replace("&apos;", "'")
            .Replace("&amp;", "&");

        public string AuthorDisplayName => Model?.AuthorName;

        /// <summary>
        /// Creation time in local time; stored times are UTC.
        /// </summary>
        public DateTime LocalCreateDate => Model?.CreateDateTime.ToLocalTime() ?? default(DateTime);
    }
}
