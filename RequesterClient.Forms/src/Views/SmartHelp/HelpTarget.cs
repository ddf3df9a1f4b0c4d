/*
 * Holds settable options for one help target: its text, offsets for different layouts, padding,
 * shape, arrow anchor alignments and border settings, plus two internal values.
 */
using SkiaSharp;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.SmartHelp
{
    public class HelpTarget
    {
        public string HelpText { get; set; }

        public Thickness TextOffset { get; set; }

        public Thickness TextOffsetLandscape { get; set; }

        public Thickness TextOffsetTablet { get; set; }

        public Thickness Padding { get; set; }

        public int TextRotation { get; set; }

        public HelpTargetShape TargetShape { get; set; }

        public AnchorAlignment ArrowTipAlignment { get; set; }

        /// <summary>
        /// Nullable, unlike ArrowTipAlignment, so an unset tablet value can be told apart from
        /// every AnchorAlignment value.
        /// </summary>
        public AnchorAlignment? ArrowTipAlignmentTablet { get; set; }

        public AnchorAlignment ArrowTailAlignment { get; set; }

        public AnchorAlignment? ArrowTailAlignmentTablet { get; set; }

        /// <summary>
        /// Starts at 10, while the other numeric properties start at zero.
        /// </summary>
        public float CornerRadius { get; set; } = 10f;

        public bool HasBorder { get; set; }

        public bool InvertArrowCurve { get; set; }

        public object OnlyVisibleTag { get; set; }

        // internal

        internal VisualElement InternalParent { get; set; }

        internal SKRect InternalBounds { get; set; }

    }
}
