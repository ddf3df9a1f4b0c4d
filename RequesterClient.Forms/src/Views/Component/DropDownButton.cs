/*
 * Builds a selector field in code: an upper-cased heading, then a row with the value label and a
 * drop-down icon, then a one-pixel line in the brand colour. SelectedValue and Placeholder both
 * feed UpdateValue, which shows the selection in the normal text colour or, when nothing is
 * selected, the placeholder in the subtext colour. A tap anywhere on the view runs ClickCommand.
 * The view doesn't change SelectedValue itself, so a new selection appears only when SelectedValue
 * is set from outside.
 */
using System.Windows.Input;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    /// <summary>
    /// A heading above a field that shows SelectedValue, or Placeholder while nothing is
    /// selected, with a drop-down indicator. Tapping it runs ClickCommand.
    /// </summary>
    public class DropDownButton : ContentView
    {
        public static readonly BindableProperty ClickCommandProperty =
            BindableProperty.Create(nameof(ClickCommand), typeof(ICommand), typeof(DropDownButton));

        /// <summary>
        /// The heading text is set only in this change callback, as an upper-cased invariant copy.
        /// Example: "country" shows as "COUNTRY", and until HeadingText changes the heading shows
        /// no text.
        /// </summary>
        public static readonly BindableProperty HeadingTextProperty =
            BindableProperty.Create(nameof(HeadingText), typeof(string), typeof(DropDownButton), string.Empty,
                propertyChanged: (bindable, oldValue, newValue) => ((DropDownButton)bindable).heading.Text = ((string)newValue)?.ToUpperInvariant());

        public static readonly BindableProperty PlaceholderProperty =
            BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(DropDownButton), string.Empty,
                propertyChanged: (bindable, oldValue, newValue) => ((DropDownButton)bindable).UpdateValue());

        /// <summary>
        /// A null default means nothing is selected at first.
        /// </summary>
        public static readonly BindableProperty SelectedValueProperty =
            BindableProperty.Create(nameof(SelectedValue), typeof(string), typeof(DropDownButton), null,
                propertyChanged: (bindable, oldValue, newValue) => ((DropDownButton)bindable).UpdateValue());

        private readonly Label heading;
        private readonly Label value;

        public DropDownButton()
        {
            heading = new Label { FontSize = 12, TextColor = ColorResources.DefaultSubtextColor };
            value = new Label { FontSize = 15, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalTextAlignment = TextAlignment.Center };

            var tap = new TapGestureRecognizer();
            // The binding's source is this view, not its BindingContext, so the tap follows any
            // later change to ClickCommand.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(ClickCommand), source: this));
            GestureRecognizers.Add(tap);

            Content = new StackLayout
            {
                Spacing = 4,
                Margin = new Thickness(0, 8),
                Children =
                {
                    heading,
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            value,
                            new Image { Source = ImageResources.DropDownIndicator, WidthRequest = 16, HeightRequest = 16, VerticalOptions = LayoutOptions.Center }
                        }
                    },
                    new BoxView { HeightRequest = 1, Color = ColorResources.BrandPrimaryColor }
                }
            };

            // Runs once here because the change callbacks don't fire for default values. Without
            // it the field would start blank instead of showing the placeholder.
            UpdateValue();
        }

        public ICommand ClickCommand
        {
            get => (ICommand)GetValue(ClickCommandProperty);
            set => SetValue(ClickCommandProperty, value);
        }

        public string HeadingText
        {
            get => (string)GetValue(HeadingTextProperty);
            set => SetValue(HeadingTextProperty, value);
        }

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public string SelectedValue
        {
            get => (string)GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        private void UpdateValue()
        {
            // An empty string counts as no selection. Example: SelectedValue "" with Placeholder
            // "Select" shows "Select" in the subtext colour.
            var hasValue = !string.IsNullOrEmpty(SelectedValue);
            value.Text = hasValue ? SelectedValue : Placeholder;
            value.TextColor = hasValue ? ColorResources.DefaultTextColor : ColorResources.DefaultSubtextColor;
        }
    }
}
