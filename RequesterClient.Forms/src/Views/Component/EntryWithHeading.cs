/*
 * Builds a labelled text field from a heading Label, an Entry and a one-unit-high BoxView
 * underline, stacked vertically. The bindable properties work in two ways. Most of them copy their
 * new value straight onto the inner Entry from their propertyChanged callback. Heading text,
 * colours and automation ids are instead recomputed by the three Update methods, because each of
 * those depends on more than one property. The Entry's Text and IsEnabled are bound back to this
 * view, so EntryText and IsEnabled stay in step without any callback.
 */
using System.Windows.Input;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    /// <summary>
    /// A heading label above an entry with an underline. EntryText is bound two-way to the entry;
    /// EntryCompletedCommand runs with the entry text when the entry completes. IsBranded switches
    /// to the light-on-dark colours of the branded pre-login pages.
    /// </summary>
    public class EntryWithHeading : ContentView
    {
        /// <summary>
        /// Defaults to two-way, so a binding from a view model receives what the user types without
        /// having to state a Mode.
        /// </summary>
        public static readonly BindableProperty EntryTextProperty =
            BindableProperty.Create(nameof(EntryText), typeof(string), typeof(EntryWithHeading), null, BindingMode.TwoWay);

        /// <summary>
        /// Both HeadingText and AutoCapitalizeHeading call UpdateHeading, because the shown heading
        /// depends on both. The callback does not run for the empty default, so the heading starts
        /// blank until one of them is set.
        /// </summary>
        public static readonly BindableProperty HeadingTextProperty =
            BindableProperty.Create(nameof(HeadingText), typeof(string), typeof(EntryWithHeading), string.Empty,
                propertyChanged: (bindable, oldValue, newValue) => ((EntryWithHeading)bindable).UpdateHeading());

        /// <summary>
        /// With the default true, a heading "Email address" is shown as "EMAIL ADDRESS".
        /// </summary>
        public static readonly BindableProperty AutoCapitalizeHeadingProperty =
            BindableProperty.Create(nameof(AutoCapitalizeHeading), typeof(bool), typeof(EntryWithHeading), true,
                propertyChanged: (bindable, oldValue, newValue) => ((EntryWithHeading)bindable).UpdateHeading());

        /// <summary>
        /// IsPassword, KeyboardType, ReturnType and MaxLength are forwarded only when they change.
        /// Their defaults equal the Entry's own (false, Keyboard.Default, ReturnType.Default,
        /// int.MaxValue), so skipping them at construction changes nothing.
        /// </summary>
        public static readonly BindableProperty IsPasswordProperty =
            BindableProperty.Create(nameof(IsPassword), typeof(bool), typeof(EntryWithHeading), false,
                propertyChanged: (bindable, oldValue, newValue) => ((EntryWithHeading)bindable).entry.IsPassword = (bool)newValue);

        /// <summary>
        /// Any change of IsBranded repaints the heading, the entry text and the underline together.
        /// </summary>
        public static readonly BindableProperty IsBrandedProperty =
            BindableProperty.Create(nameof(IsBranded), typeof(bool), typeof(EntryWithHeading), false,
                propertyChanged: (bindable, oldValue, newValue) => ((EntryWithHeading)bindable).UpdateColors());

        public static readonly BindableProperty KeyboardTypeProperty =
            BindableProperty.Create(nameof(KeyboardType), typeof(Keyboard), typeof(EntryWithHeading), Keyboard.Default,
                propertyChanged: (bindable, oldValue, newValue) => ((EntryWithHeading)bindable).entry.Keyboard = (Keyboard)newValue);

        public static readonly BindableProperty ReturnTypeProperty =
            BindableProperty.Create(nameof(ReturnType), typeof(ReturnType), typeof(EntryWithHeading), ReturnType.Default,
                propertyChanged: (bindable, oldValue, newValue) => ((EntryWithHeading)bindable).entry.ReturnType = (ReturnType)newValue);

        public static readonly BindableProperty MaxLengthProperty =
            BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(EntryWithHeading), int.MaxValue,
                propertyChanged: (bindable, oldValue, newValue) => ((EntryWithHeading)bindable).entry.MaxLength = (int)newValue);

        /// <summary>
        /// The default is null and no callback runs for it, so the inner views get no automation
        /// ids until a prefix is set.
        /// </summary>
        public static readonly BindableProperty AutomationIdPrefixProperty =
            BindableProperty.Create(nameof(AutomationIdPrefix), typeof(string), typeof(EntryWithHeading), null,
                propertyChanged: (bindable, oldValue, newValue) => ((EntryWithHeading)bindable).UpdateAutomationIds());

        /// <summary>
        /// Has no default and no callback; it is read only when the entry completes.
        /// </summary>
        public static readonly BindableProperty EntryCompletedCommandProperty =
            BindableProperty.Create(nameof(EntryCompletedCommand), typeof(ICommand), typeof(EntryWithHeading));

        /// <summary>
        /// The three inner views are created once in the constructor. The property callbacks write
        /// to them directly.
        /// </summary>
        private readonly Label heading;
        private readonly Entry entry;
        private readonly BoxView underline;

        public EntryWithHeading()
        {
            heading = new Label { FontSize = 12 };
            entry = new Entry { FontSize = 15 };
            // Two-way with this view as the source: typing updates EntryText, and setting
            // EntryText replaces the entry's text.
            entry.SetBinding(Entry.TextProperty, new Binding(nameof(EntryText), BindingMode.TwoWay, source: this));
            // One-way, so disabling this control also disables the inner entry.
            entry.SetBinding(IsEnabledProperty, new Binding(nameof(IsEnabled), source: this));
            // Completed passes entry.Text, which through the binding above is the same value as
            // EntryText.
            entry.Completed += (sender, args) =>
            {
                // Comparing with true covers a null command: null?.CanExecute gives null, which is
                // not true, so nothing runs. A command whose CanExecute refuses the text is
                // skipped the same way.
                if (EntryCompletedCommand?.CanExecute(entry.Text) == true)
                {
                    EntryCompletedCommand.Execute(entry.Text);
                }
            };
            underline = new BoxView { HeightRequest = 1 };

            Content = new StackLayout
            {
                Spacing = 4,
                Margin = new Thickness(0, 8),
                Children = { heading, entry, underline }
            };

            // Applied once here because IsBranded's callback does not fire for its default false,
            // and otherwise the non-branded colours would never be set.
            UpdateColors();
        }

        public string EntryText
        {
            get => (string)GetValue(EntryTextProperty);
            set => SetValue(EntryTextProperty, value);
        }

        public string HeadingText
        {
            get => (string)GetValue(HeadingTextProperty);
            set => SetValue(HeadingTextProperty, value);
        }

        public bool AutoCapitalizeHeading
        {
            get => (bool)GetValue(AutoCapitalizeHeadingProperty);
            set => SetValue(AutoCapitalizeHeadingProperty, value);
        }

        public bool IsPassword
        {
            get => (bool)GetValue(IsPasswordProperty);
            set => SetValue(IsPasswordProperty, value);
        }

        public bool IsBranded
        {
            get => (bool)GetValue(IsBrandedProperty);
            set => SetValue(IsBrandedProperty, value);
        }

        public Keyboard KeyboardType
        {
            get => (Keyboard)GetValue(KeyboardTypeProperty);
            set => SetValue(KeyboardTypeProperty, value);
        }

        public ReturnType ReturnType
        {
            get => (ReturnType)GetValue(ReturnTypeProperty);
            set => SetValue(ReturnTypeProperty, value);
        }

        public int MaxLength
        {
            get => (int)GetValue(MaxLengthProperty);
            set => SetValue(MaxLengthProperty, value);
        }

        public string AutomationIdPrefix
        {
            get => (string)GetValue(AutomationIdPrefixProperty);
            set => SetValue(AutomationIdPrefixProperty, value);
        }

        public ICommand EntryCompletedCommand
        {
            get => (ICommand)GetValue(EntryCompletedCommandProperty);
            set => SetValue(EntryCompletedCommandProperty, value);
        }

        private void UpdateHeading()
        {
            // ToUpperInvariant keeps the casing independent of the device culture. A null
            // HeadingText stays null through the null-conditional.
            heading.Text = AutoCapitalizeHeading ? HeadingText?.ToUpperInvariant() : HeadingText;
        }

        private void UpdateColors()
        {
            // When branded, the heading, the entry text and the underline all use
            // BrandedTextColor. Otherwise each gets its own colour: default text, subtext and
            // brand primary.
            var textColor = IsBranded ? ColorResources.BrandedTextColor : ColorResources.DefaultTextColor;
            heading.TextColor = IsBranded ? ColorResources.BrandedTextColor : ColorResources.DefaultSubtextColor;
            entry.TextColor = textColor;
            underline.Color = IsBranded ? ColorResources.BrandedTextColor : ColorResources.BrandPrimaryColor;
        }

        private void UpdateAutomationIds()
        {
            // With the prefix "login" the ids become "login_heading" and "login_entry". If the
            // prefix is set back to null, the concatenation yields "_heading" and "_entry".
            heading.AutomationId = AutomationIdPrefix + "_heading";
            entry.AutomationId = AutomationIdPrefix + "_entry";
        }
    }
}
