/*
 * List row for a File. It either wraps plain async delegates in SafeCommandAsync commands or takes
 * ready-made commands, then hands both to the generic list item base.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.FileAccess
{
    public class FileListViewItem : ListViewItem<File>
    {
        /// <summary>
        /// A null delegate becomes a null command, not an empty one, so the base gets no command
        /// for that action.
        /// </summary>
        public FileListViewItem(File model, Func<File, Task> selectedAction, Func<File, Task> subMenuAction, bool isSubmenuVisible = true)
            : this(model, selectedAction != null ? new SafeCommandAsync<File>(selectedAction) : null,
                subMenuAction != null ? new SafeCommandAsync<File>(subMenuAction) : null, isSubmenuVisible)
        {
        }
        public FileListViewItem(File model, BaseSafeCommandAsync selectedCommand, BaseSafeCommandAsync subMenuCommand, bool isSubmenuVisible = true)
            : base(model, selectedCommand, subMenuCommand, isSubmenuVisible)
        {
        }
    }
}
