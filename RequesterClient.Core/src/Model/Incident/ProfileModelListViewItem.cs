/*
 * A list row for a ProfileModel: both constructors only hand the model, the row's select and
 * submenu handlers (given either as delegates or as safe commands) and the submenu visibility,
 * visible by default, to ListViewItem.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public class ProfileModelListViewItem : ListViewItem<ProfileModel>
    {
        public ProfileModelListViewItem(ProfileModel model, Func<ProfileModel, Task> selectedAction, Func<ProfileModel, Task> subMenuAction, bool isSubmenuVisible = true)
            : base(model, selectedAction, subMenuAction, isSubmenuVisible)
        {
        }

        public ProfileModelListViewItem(ProfileModel model, BaseSafeCommandAsync selectedCommand, BaseSafeCommandAsync subMenuCommand, bool isSubmenuVisible = true)
            : base(model, selectedCommand, subMenuCommand, isSubmenuVisible)
        {
        }
    }
}
