/*
 * Builds a collapsible section in code, using a ControlTemplate instead of XAML. The header shows
 * Title, Subtitle and an exclamation icon bound to HasError. Tapping the header flips IsExpanded,
 * and the ContentPresenter that holds the view's Content is visible only while IsExpanded is true.
 * All template parts reach the view's properties through TemplateBinding, so setting a property
 * after the template is built still updates the shown section.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    /// <summary>
    /// A section with a tappable header (Title, Subtitle and an error mark when HasError) whose
    /// content is shown or hidden by tapping the header. It starts collapsed.
    /// </summary>
    public class CollapsableContentView : ContentView
    {
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(CollapsableContentView), string.Empty);

        public static readonly BindableProperty SubtitleProperty =
            BindableProperty.Create(nameof(Subtitle), typeof(string), typeof(CollapsableContentView), string.Empty);

        public static readonly BindableProperty HasErrorProperty =
            BindableProperty.Create(nameof(HasError), typeof(bool), typeof(CollapsableContentView), false);

        /// <summary>
        /// The default of false is why the section starts collapsed. Setting it from outside opens
        /// or closes the section just as a tap does.
        /// </summary>
        public static readonly BindableProperty IsExpandedProperty =
            BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(CollapsableContentView), false);

        public CollapsableContentView()
        {
            // The template calls CreateTemplate to build the controls. The ContentPresenter in it
            // is where the view's own Content appears.
            ControlTemplate = new ControlTemplate(CreateTemplate);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Subtitle
        {
            get => (string)GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }

        public bool HasError
        {
            get => (bool)GetValue(HasErrorProperty);
            set => SetValue(HasErrorProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        private object CreateTemplate()
        {
            var title = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = ColorResources.DefaultTextColor };
            // A TemplateBinding reads Title from the view that uses the template, not from the
            // BindingContext.
            title.SetBinding(Label.TextProperty, new TemplateBinding(nameof(Title)));

            var subtitle = new Label { FontSize = 12, TextColor = ColorResources.DefaultSubtextColor };
            subtitle.SetBinding(Label.TextProperty, new TemplateBinding(nameof(Subtitle)));

            var errorMark = new Image { Source = ImageResources.IconExclamation, WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center };
            // The exclamation icon takes part in layout only while HasError is true.
            errorMark.SetBinding(IsVisibleProperty, new TemplateBinding(nameof(HasError)));

            var header = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(16, 12),
                Children =
                {
                    new StackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { title, subtitle } },
                    errorMark
                }
            };
            // The tap sets IsExpanded on the view itself, and through the presenter's binding that
            // shows or hides the content.
            header.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => IsExpanded = !IsExpanded) });

            var presenter = new ContentPresenter { Padding = new Thickness(16, 0, 16, 12) };
            // A hidden presenter keeps its content but gives it no space in the layout.
            presenter.SetBinding(IsVisibleProperty, new TemplateBinding(nameof(IsExpanded)));

            // Spacing 0 puts the content straight under the header; the padding on each part
            // provides the gap.
            return new StackLayout { Spacing = 0, Children = { header, presenter } };
        }
    }
}
