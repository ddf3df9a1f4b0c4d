using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Method;
using Java.Lang;
using Markdig;
using Xamarin.Forms.Platform.Android;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Droid.View
{
    /// <summary>
    /// Hyper link label renderer.
    /// </summary>
    public class HyperLinkLabelRenderer : LabelRenderer
    {
        /// <summary>
        /// One immutable pipeline is built once and shared by every label instance.
        /// </summary>
        private static readonly MarkdownPipeline Pipeline;

        static HyperLinkLabelRenderer()
        {
            // Soft line breaks become hard breaks so single newlines in the text stay visible, and
            // autolinks turn bare URLs into anchors that the movement method below makes tappable.
            Pipeline = new MarkdownPipelineBuilder().UseAutoLinks().UseSoftlineBreakAsHardlineBreak().WithRFLinks().UseEmojiAndSmiley(true).Build();
        }

        public HyperLinkLabelRenderer(Context context) : base(context)
        {
        }

        /// <inheritdoc cref="LabelRenderer.OnElementChanged" />
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Label> e)
        {
            base.OnElementChanged(e);

            // Empty or missing text keeps the default rendering, so no markdown or link handling
            // is applied.
            if (string.IsNullOrEmpty(Element?.Text))
            {
                return;
            }

            string htmlText = Markdown.ToHtml(Element.Text, Pipeline);
            // API 24 and later require an explicit mode. ModeLegacy gives the same paragraph
            // spacing as the older overload, so output matches across versions.
            ISpanned result = (int)global::Android.OS.Build.VERSION.SdkInt >= 24 ? 
                Html.FromHtml(htmlText, FromHtmlOptions.ModeLegacy) : 
                Html.FromHtml(htmlText);
            result = TrimTrailingWhitespace(result) as ISpanned;
            Control.SetText(result, global::Android.Widget.TextView.BufferType.Spannable);
            Control.MovementMethod = LinkMovementMethod.Instance;
            // Links take the label's current text colour instead of the platform link colour.
            Control.SetLinkTextColor(new Color(Control.CurrentTextColor));
        }

        /// <summary>
        ///  HTML text seems to contain trailing line breaks which makes the control 
        ///  bigger than the text it contains, so we remove trailing white spaces if are there any
        /// </summary>
        //  This trim is unfortunately morely related to the HTML formatting we use, which is in general 
        //  suboptimal in our texts (too many line breaks).
        private static ICharSequence TrimTrailingWhitespace(ICharSequence source)
        {
            // A null source becomes an empty string, so callers never receive null.
            if (source == null)
                return new global::Java.Lang.String(System.String.Empty);

            int index = source.Length();

            while (--index >= 0 && global::Java.Lang.Character.IsWhitespace(source.CharAt(index)))
            {
            }

            // The index ends on the last non-whitespace character or at -1. For "ab\n\n" it stops
            // at 1, which keeps "ab". Text that is all whitespace gives an empty sequence.
            return source.SubSequenceFormatted(0, index + 1);
        }
    }
}
