/*
 * Puts a search icon, a borderless entry and a clear button inside a rounded grey frame, and turns
 * typing into search commands. Every text change updates the clear button's visibility and then
 * runs SearchCommand with the new text. This includes clearing through the button or through
 * collapsing. IsExpanded drives UpdateExpanded: if ExpandedWidth is not positive it just hides or
 * shows the whole view, otherwise it keeps the icon and switches WidthRequest between 36 and
 * ExpandedWidth. A tap on the icon only sets IsExpanded to true, so expanding from a binding and
 * expanding by tap follow the same path.
 */
using System.Windows.Input;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    /// <summary>
    /// A search field (icon, entry, clear button) that runs SearchCommand with the entered text on
    /// every change. IsExpanded shows or hides it; with ExpandedWidth set it folds to its icon
    /// instead, a tap on which expands it to that width, animated when IsAnimated.
    /// </summary>
    public class MainSearchBar : ContentView
    {
        /// <summary>
        /// The default -1 means no width is set. Any value of 0 or less makes IsExpanded toggle
        /// visibility instead of width.
        /// </summary>
        public static readonly BindableProperty ExpandedWidthProperty =
            BindableProperty.Create(nameof(ExpandedWidth), typeof(double), typeof(MainSearchBar), -1d);

        public static readonly BindableProperty IsAnimatedProperty =
            BindableProperty.Create(nameof(IsAnimated), typeof(bool), typeof(MainSearchBar), false);

        /// <summary>
        /// Two-way, so the icon tap's IsExpanded = true reaches a bound view model. The callback
        /// does not run for the default true, so the bar starts visible at its natural width.
        /// </summary>
        public static readonly BindableProperty IsExpandedProperty =
            BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(MainSearchBar), true, BindingMode.TwoWay,
                propertyChanged: (bindable, oldValue, newValue) => ((MainSearchBar)bindable).UpdateExpanded());

        public static readonly BindableProperty PlaceholderProperty =
            BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(MainSearchBar), string.Empty,
                propertyChanged: (bindable, oldValue, newValue) => ((MainSearchBar)bindable).TextEntry.Placeholder = (string)newValue);

        public static readonly BindableProperty SearchAutomationIdProperty =
            BindableProperty.Create(nameof(SearchAutomationId), typeof(string), typeof(MainSearchBar), null,
                propertyChanged: (bindable, oldValue, newValue) => ((MainSearchBar)bindable).UpdateAutomationIds());

        public static readonly BindableProperty SearchCommandProperty =
            BindableProperty.Create(nameof(SearchCommand), typeof(ICommand), typeof(MainSearchBar));

        /// <summary>
        /// 36 is the frame's height and twice its corner radius of 18, so the folded bar is a
        /// circle. Its inside width, 36 minus 8 padding on each side, is 20, the icon's width.
        /// </summary>
        private const double CollapsedWidth = 36;

        private readonly ImageButton clearButton;

        public MainSearchBar()
        {
            TextEntry = new BorderlessEntry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                ReturnType = ReturnType.Search,
                ShouldHideKeyboardOnDone = true
            };
            // The handler uses clearButton, which is assigned only below. This works because
            // nothing sets the entry's text before then; setting TextEntry.Text earlier in the
            // constructor would throw NullReferenceException here.
            TextEntry.TextChanged += (sender, args) =>
            {
                clearButton.IsVisible = !string.IsNullOrEmpty(args.NewTextValue);
                // Runs on every keystroke with no delay, and also with an empty string after
                // clearing. A null SearchCommand gives null from the null-conditional, which is
                // not true, so nothing runs.
                if (SearchCommand?.CanExecute(args.NewTextValue) == true)
                {
                    SearchCommand.Execute(args.NewTextValue);
                }
            };

            clearButton = new ImageButton
            {
                Source = ImageResources.IconCross,
                BackgroundColor = Color.Transparent,
                WidthRequest = 24,
                HeightRequest = 24,
                IsVisible = false,
                Command = new Command(() => TextEntry.Text = string.Empty)
            };

            var searchIcon = new Image { Source = ImageResources.IconSearchBlack, WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center };
            // The icon can only expand the bar; collapsing has to come from setting IsExpanded to
            // false elsewhere.
            searchIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => IsExpanded = true) });

            Content = new Frame
            {
                Padding = new Thickness(8, 0),
                CornerRadius = 18,
                HasShadow = false,
                BackgroundColor = Color.FromHex("#F2F2F2"),
                HeightRequest = 36,
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        searchIcon,
                        TextEntry,
                        clearButton
                    }
                }
            };
        }

        /// <summary>
        /// The entry holding the search text.
        /// </summary>
        public Entry TextEntry { get; }

        public double ExpandedWidth
        {
            get => (double)GetValue(ExpandedWidthProperty);
            set => SetValue(ExpandedWidthProperty, value);
        }

        public bool IsAnimated
        {
            get => (bool)GetValue(IsAnimatedProperty);
            set => SetValue(IsAnimatedProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public string SearchAutomationId
        {
            get => (string)GetValue(SearchAutomationIdProperty);
            set => SetValue(SearchAutomationIdProperty, value);
        }

        public ICommand SearchCommand
        {
            get => (ICommand)GetValue(SearchCommandProperty);
            set => SetValue(SearchCommandProperty, value);
        }

        private void UpdateAutomationIds()
        {
            // A null id yields "_entry" and "_clear_button".
            TextEntry.AutomationId = SearchAutomationId + "_entry";
            clearButton.AutomationId = SearchAutomationId + "_clear_button";
        }

        /// <summary>
        /// Collapsing clears the text, which runs the search with an empty term.
        /// </summary>
        private void UpdateExpanded()
        {
            // Collapsing empties the entry, which fires the search with "" and hides the clear
            // button, then unfocuses the entry so the keyboard closes.
            if (!IsExpanded)
            {
                TextEntry.Text = string.Empty;
                TextEntry.Unfocus();
            }

            // Without a positive ExpandedWidth, collapsing hides the whole bar, icon included, and
            // nothing is left to tap to expand it again.
            if (ExpandedWidth <= 0)
            {
                IsVisible = IsExpanded;
                return;
            }

            // When folded only the icon remains. The clear button is already hidden because the
            // text was emptied above.
            TextEntry.IsVisible = IsExpanded;
            var targetWidth = IsExpanded ? ExpandedWidth : CollapsedWidth;
            if (!IsAnimated)
            {
                WidthRequest = targetWidth;
                return;
            }

            // Before the first layout Width is -1, so the animation starts from 36. For example,
            // expanding a folded bar laid out at 36 with ExpandedWidth 300 animates WidthRequest
            // from 36 to 300 over 250 ms.
            var startWidth = Width > 0 ? Width : CollapsedWidth;
            // The animation name is the same every time, so a toggle during a running animation
            // replaces it and starts from the current Width.
            this.Animate(nameof(IsExpanded), value => WidthRequest = value, startWidth, targetWidth, length: 250);
        }
    }
}
