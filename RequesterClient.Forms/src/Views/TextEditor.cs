using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    /// <summary>
    /// Editor that grows with text and has a limited number of lines
    /// </summary>
    public class TextEditor : Editor
    {
        /// <summary>
        /// Defaults to 5 lines; this bound is read only on non-Android platforms to cap the
        /// measured height.
        /// </summary>
        public static readonly BindableProperty MaxLinesProperty = BindableProperty.Create(
            nameof(MaxLines),
            typeof(int),
            typeof(TextEditor),
            5);

        /// <summary>
        /// No default command is given, so EnterCommand is null until a page binds one.
        /// </summary>
        public static readonly BindableProperty EnterCommandProperty = BindableProperty.Create(
            nameof(EnterCommand),
            typeof(ICommand),
            typeof(TextEditor));

        public int MaxLines
        {
            get => (int)GetValue(MaxLinesProperty);
            set => SetValue(MaxLinesProperty, value);
        }

        public ICommand EnterCommand
        {
            get => (ICommand)GetValue(EnterCommandProperty);
            set => SetValue(EnterCommandProperty, value);
        }

        protected override SizeRequest OnMeasure(
            double widthConstraint,
            double heightConstraint)
        {
            var baseHeight = base.OnMeasure(widthConstraint, heightConstraint);

            // need to fix editor height on iOS only, since android just works
            if (Device.RuntimePlatform == Device.Android)
            {
                return baseHeight;
            }

            // Allows 1.25 times the font size per line plus vertical margins, e.g. FontSize 14
            // with MaxLines 5 and no margin gives 87.5.
            var maxHeight = FontSize * 1.25 * MaxLines + Margin.Top + Margin.Bottom;

            // Width and minimum size pass through unchanged; only the requested height is capped,
            // so shorter text still measures at its natural height.
            return new SizeRequest(
                new Size(
                    baseHeight.Request.Width,
                    // use minimum height if base height is too big
                    Math.Min(baseHeight.Request.Height, maxHeight)),
                baseHeight.Minimum);

        }
    }
}
