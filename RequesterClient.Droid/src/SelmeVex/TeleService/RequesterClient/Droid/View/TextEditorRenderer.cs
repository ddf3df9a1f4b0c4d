/*
 * Renders TextEditor views as an Android multi-line editor with a transparent background and the
 * line limit taken from the element's MaxLines. Other Editor elements keep the base rendering
 * unchanged.
 */
using Android.Content;
using Android.Graphics;
using Android.Support.V7.App;

using XFColor = SelmeVex.TeleService.RequesterClient.Core.Resources.ColorStrings;

using EditorView = SelmeVex.TeleService.RequesterClient.Forms.Views.TextEditor;
using EditorRenderer = Xamarin.Forms.Platform.Android.EditorRenderer;
using Xamarin.Forms.Platform.Android;
using System.ComponentModel;

namespace SelmeVex.TeleService.RequesterClient.Droid.View
{
    /// <inheritdoc cref="EditorRenderer" />
    public class TextEditorRenderer : EditorRenderer
    {
        /// <param name="context">The context.</param>
        /// <inheritdoc /> 
        public TextEditorRenderer(Context context) : base(context)
        {
        }

        /// <inheritdoc cref="OnElementChanged" />
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Editor> e)
        {
            base.OnElementChanged(e);

            EditorView borderlessEditor = e.NewElement as EditorView;
            if (borderlessEditor != null && Control !=null)
            {
                // A transparent colour with SrcIn blanks the background drawable, which hides the
                // underline while leaving the drawable itself in place.
                Control.Background.SetColorFilter(Color.Transparent, PorterDuff.Mode.SrcIn);
                // MaxLines is applied once, at setup; later changes to the element's MaxLines are
                // not picked up here.
                Control.SetMaxLines(borderlessEditor.MaxLines);
            }
        }
    }
}
