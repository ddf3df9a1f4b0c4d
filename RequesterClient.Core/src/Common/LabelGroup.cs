/*
 * An observable collection with a Title, created either from an initial sequence or empty. Title
 * is a plain property, so changing it raises no notification.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    public class LabelGroup<T> : ObservableCollection<T>
    {
        public LabelGroup(string label, IEnumerable<T> group) : base(group)
        {
            Title = label;
        }

        public LabelGroup(string label)
        {
            Title = label;
        }

        public string Title { get; set; }
    }
}
