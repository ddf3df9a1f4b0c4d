/*
 * Gives every ChatViewCell a white background in the pressed, activated, selected and accelerated
 * states, so touching or selecting a chat row draws white. Other cells are returned exactly as the
 * base renderer built them.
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
    public class ChatViewCellRenderer : ViewCellRenderer
    {
        /// <inheritdoc cref="ViewCellRenderer.GetCellCore" />
        protected override global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, ViewGroup parent, Context context)
        {
            var cell = base.GetCellCore(item, convertView, parent, context);

            // The type check leaves all other cell types untouched.
            if (item is ChatViewCell)
            {
                // Each state gets its own white ColorDrawable. A row in none of these states, such
                // as an idle one, matches no entry and so draws no background; a fresh drawable is
                // built on every call, including for recycled views.
                var stateListDrawable = new StateListDrawable();
                stateListDrawable.AddState(new int[] { global::Android.Resource.Attribute.StatePressed }, new ColorDrawable(Color.White));
                stateListDrawable.AddState(new int[] { global::Android.Resource.Attribute.StateActivated }, new ColorDrawable(Color.White));
                stateListDrawable.AddState(new int[] { global::Android.Resource.Attribute.StateSelected }, new ColorDrawable(Color.White));
                stateListDrawable.AddState(new int[] { global::Android.Resource.Attribute.StateAccelerated }, new ColorDrawable(Color.White));
                cell.SetBackground(stateListDrawable);
            }

            return cell;
        }
    }

}
