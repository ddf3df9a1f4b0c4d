using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    /// <summary>
    /// An entry drawn without border or underline (platform renderer). IsEditable false makes it
    /// read-only; ShouldHideKeyboardOnDone drops the focus, and with it the keyboard, on Completed.
    /// </summary>
    public class BorderlessEntry : Entry
    {
        public static readonly BindableProperty IsEditableProperty =
            BindableProperty.Create(nameof(IsEditable), typeof(bool), typeof(BorderlessEntry), true);

        public static readonly BindableProperty ShouldHideKeyboardOnDoneProperty =
            BindableProperty.Create(nameof(ShouldHideKeyboardOnDone), typeof(bool), typeof(BorderlessEntry), false);

        public BorderlessEntry()
        {
            Completed += (sender, args) =>
            {
                if (ShouldHideKeyboardOnDone)
                {
                    Unfocus();
                }
            };
        }

        public bool IsEditable
        {
            get => (bool)GetValue(IsEditableProperty);
            set => SetValue(IsEditableProperty, value);
        }

        public bool ShouldHideKeyboardOnDone
        {
            get => (bool)GetValue(ShouldHideKeyboardOnDoneProperty);
            set => SetValue(ShouldHideKeyboardOnDoneProperty, value);
        }
    }
}
