/*
 * Android side of a Forms effect: wires the native view's click and long-click events to the press
 * and long-press commands attached to the Forms element, and passes the element's command
 * parameter to each. The assembly attributes register it under the resolution group name plus the
 * class name, which is how Forms finds it. The attached flag makes repeated OnAttached or
 * OnDetached calls no-ops, so handlers are neither subscribed twice nor removed when never added.
 */
using System;
using Android.Views;
using SelmeVex.TeleService.RequesterClient.Droid.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Interaction;
using Xamarin.Forms.Platform.Android;

using View = Android.Views.View;

[assembly: Xamarin.Forms.ResolutionGroupName("TeleService.RequesterClient")]
[assembly: Xamarin.Forms.ExportEffect(typeof(SelmeVex.TeleService.RequesterClient.Droid.Interaction.LongPressedEffect), nameof(SelmeVex.TeleService.RequesterClient.Droid.Interaction.LongPressedEffect))]
namespace SelmeVex.TeleService.RequesterClient.Droid.Interaction
{
    public class LongPressedEffect : PlatformEffect
    {
        private bool attached;

        protected override void OnAttached()
        {
            if (attached)
            {
                return;
            }

            // Control is null for layout elements, so the handlers go on the container view
            // instead.
            var view = Control ?? Container;
            view.LongClickable = true;
            view.LongClick += Control_LongClick;
            view.Clickable = true;
            view.Click += Control_Click;
            attached = true;
        }

        protected override void OnDetached()
        {
            if (!attached)
            {
                return;
            }

            var view = Control ?? Container;
            view.LongClickable = false;
            view.LongClick -= Control_LongClick;
            view.Click -= Control_Click;
            attached = false;
        }

        private void Control_LongClick(object sender, Android.Views.View.LongClickEventArgs e)
        {
            var command = Forms.Interaction.LongPressedEffect.GetLongPressCommand(Element);
            // With no long-press command bound to the element, the long press does nothing.
            command?.Execute(Forms.Interaction.LongPressedEffect.GetCommandParameter(Element));
        }

        private void Control_Click(object sender, EventArgs e)
        {
            var command = Forms.Interaction.LongPressedEffect.GetPressCommand(Element);
            // Uses the same command parameter as the long press, so both commands receive one
            // value.
            command?.Execute(Forms.Interaction.LongPressedEffect.GetCommandParameter(Element));
        }
    }
}
