/*
 * Renders BorderlessEntry as an Android text field with a transparent background, no padding and
 * its text alignment mapped to gravity, and lets its IsEditable flag switch the field between
 * normal typing and a read-only state. OnElementChanged moves a PropertyChanged subscription from
 * the old element to the new one. That handler reapplies the editable state whenever IsEditable
 * changes, and Dispose removes the subscription. The input type captured during setup is what gets
 * restored when editing is turned back on.
 */
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using SelmeVex.TeleService.RequesterClient.Forms.Views;
using System.ComponentModel;
using EntryRenderer = Xamarin.Forms.Platform.Android.EntryRenderer;
using Xamarin.Forms.Platform.Android;

namespace SelmeVex.TeleService.RequesterClient.Droid.View.Component
{
    /// <inheritdoc cref="EntryRenderer" />
    public class BorderlessEntryRenderer : EntryRenderer
    {
        /// <summary>
        /// Input type the native field had when the element was set up; it is needed because
        /// switching to InputTypes.Null discards the original value.
        /// </summary>
        InputTypes originalInputType;

        /// <param name="context">The context.</param>
        /// <inheritdoc /> 
        public BorderlessEntryRenderer(Context context) : base(context)
        {
        }

        /// <inheritdoc cref="OnElementChanged" />
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);

            // Moving the handler from the old element to the new one keeps only the current
            // element calling PropertyChanged, so a replaced element stops changing this control.
            if (e.NewElement != e.OldElement)
            {
                if (e.OldElement != null)
                {
                    e.OldElement.PropertyChanged -= PropertyChanged;
                }
                if (e.NewElement != null)
                {
                    e.NewElement.PropertyChanged += PropertyChanged;
                }
            }

            BorderlessEntry borderlessEntry = e.NewElement as BorderlessEntry;
            if (borderlessEntry != null && Control != null)
            {
                // A transparent colour with SrcIn blanks the background drawable, hiding the
                // underline, and zero padding lets the text sit flush with the view's edges.
                Control.Background.SetColorFilter(Color.Transparent, PorterDuff.Mode.SrcIn);
                Control.SetPadding(0, 0, 0, 0);
                originalInputType = Control.InputType; // The original input type need to be stored to reset it after isEditable = true
                // Setting InputTypes.Null and clearing both focus flags keeps the keyboard closed
                // and stops the field from taking focus while it is not editable.
                Control.InputType = borderlessEntry.IsEditable ? originalInputType : InputTypes.Null;
                Control.Focusable = borderlessEntry.IsEditable;
                Control.FocusableInTouchMode = borderlessEntry.IsEditable;
                GravityFlags horizontalAlignment;

                // Start and End map directly to gravity; any other value, including Center,
                // centres the text horizontally, and vertical centring is always added.
                switch (borderlessEntry.HorizontalTextAlignment)
                {
                    case Xamarin.Forms.TextAlignment.Start:
                        horizontalAlignment = GravityFlags.Start;
                        break;
                    case Xamarin.Forms.TextAlignment.End:
                        horizontalAlignment = GravityFlags.End;
                        break;
                    default:
                        horizontalAlignment = GravityFlags.CenterHorizontal;
                        break;
                }

                Control.Gravity = GravityFlags.CenterVertical | horizontalAlignment;
            }
        }

        /// <summary>
        /// The handler is removed before base disposal so the element no longer calls into this
        /// renderer afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (Element != null)
            {
                Element.PropertyChanged -= PropertyChanged;
            }

            base.Dispose(disposing);
        }

        private void PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsEditable changes are handled here, applying the same three settings as the
            // initial setup.
            if (e.PropertyName == BorderlessEntry.IsEditableProperty.PropertyName)
            {
                var entry = Element as BorderlessEntry;
                if (entry != null)
                {
                    Control.InputType = entry.IsEditable ? originalInputType : InputTypes.Null;
                    Control.Focusable = entry.IsEditable;
                    Control.FocusableInTouchMode = entry.IsEditable;
                }
            }
        }
    }
}
