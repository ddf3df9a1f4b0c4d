/*
 * Wraps one model for display as a list row, with a bindable model, a submenu-visibility flag and
 * two commands, one for selecting the row and one for its submenu. Both properties store their
 * values through the base class's Set helper.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Model
{
    public class ListViewItem<T> : SafeObservableObject
    {
        /// <summary>
        /// Wraps each delegate in a SafeCommandAsync&lt;T&gt;, then chains to the command-based
        /// constructor. A null delegate becomes a null command rather than a command that does
        /// nothing.
        /// </summary>
        public ListViewItem(T model, Func<T, System.Threading.Tasks.Task> selectedAction, Func<T, System.Threading.Tasks.Task> subMenuAction, bool isSubmenuVisible = true) :
            this(model, selectedAction != null ? new SafeCommandAsync<T>(selectedAction) : null, subMenuAction != null ? new SafeCommandAsync<T>(subMenuAction) : null, isSubmenuVisible)
        {
        }

        public ListViewItem(T model, BaseSafeCommandAsync selectedCommand, BaseSafeCommandAsync subMenuCommand, bool isSubmenuVisible = true)
        {
            Model = model;
            OnSelectedCommand = selectedCommand;
            OnSubmenuClicked = subMenuCommand;
            IsSubmenuVisible = isSubmenuVisible;
        }

        private bool isSubmenuVisible;
        private T model;

        public virtual T Model
        {
            get { return model; }
            set { Set(ref model, value); }
        }

        public bool IsSubmenuVisible
        {
            get { return isSubmenuVisible; }
            set { Set(ref isSubmenuVisible, value); }
        }

        public BaseSafeCommandAsync OnSubmenuClicked { get; protected set; }

        public BaseSafeCommandAsync OnSelectedCommand { get; protected set; }
    }
}
