/*
 * Gives cells of type ActionSheetViewCell a pressed-state background in the colour set on the
 * cell, while other cells are returned exactly as the base renderer built them.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;
using XFViewCell = Xamarin.Forms.ViewCell;

namespace SelmeVex.TeleService.RequesterClient.Droid.View.Component
{
    /// <inheritdoc cref="XFViewCell"/>
    public class ActionSheetViewCellRenderer : ViewCellRenderer
    {
        /// <inheritdoc cref="ViewCellRenderer.GetCellCore" />
        protected override global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            var cell = base.GetCellCore(item, convertView, parent, context);
            var actionSheetViewCell = item as ActionSheetViewCell;
            // Any other cell type skips the custom background entirely.
            if (actionSheetViewCell == null) return cell;
            var stateListDrawable = new StateListDrawable();
            var pressedDrawable = new ColorDrawable(actionSheetViewCell.SelectedBackgroundColor.ToAndroid());
            // Only the pressed state is registered, so in every other state the StateListDrawable
            // matches no entry and the cell shows no background colour; a new drawable is built on
            // each call, including for recycled views.
            stateListDrawable.AddState(new int[] { global::Android.Resource.Attribute.StatePressed }, pressedDrawable);
            cell.SetBackground(stateListDrawable);
            return cell;
        }
    }

}
