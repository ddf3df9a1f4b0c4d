/*
 * Adapts an incident into a list row by handing it, with a tap command and a submenu command, to
 * the generic list item base.
 */
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public class IncidentListViewItem : ListViewItem<RequesterClient.Core.Model.Incident.Incident>
    {
        /// <summary>
        /// Each non-null delegate is wrapped in an async command, and a null delegate becomes a
        /// null command rather than an empty one.
        /// </summary>
        public IncidentListViewItem(RequesterClient.Core.Model.Incident.Incident model, System.Func<Incident, System.Threading.Tasks.Task> selectedAction, System.Func<Incident, System.Threading.Tasks.Task> subMenuAction, bool isSubmenuVisible = true)
            : this(model, selectedAction != null ? new SafeCommandAsync<Incident>(selectedAction) : null, subMenuAction != null ? new SafeCommandAsync<Incident>(subMenuAction) : null, isSubmenuVisible)
        {
        }

        public IncidentListViewItem(RequesterClient.Core.Model.Incident.Incident model, BaseSafeCommandAsync selectedCommand, BaseSafeCommandAsync subMenuCommand, bool isSubmenuVisible = true)
            : base(model, selectedCommand, subMenuCommand, isSubmenuVisible)
        {
        }
    }
}
