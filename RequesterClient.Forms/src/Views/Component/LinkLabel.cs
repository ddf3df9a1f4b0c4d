/*
 * Makes a Label tappable by adding a tap gesture whose Command is bound to this label's Command
 * property. Replacing Command later therefore also updates the gesture. No CommandParameter is
 * bound, so the command runs with a null parameter.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    /// <summary>
    /// A label that runs Command when tapped.
    /// </summary>
    public class LinkLabel : Label
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(LinkLabel));

        public LinkLabel()
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(Command), source: this));
            GestureRecognizers.Add(tap);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }
    }
}
