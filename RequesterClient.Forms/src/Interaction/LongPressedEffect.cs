/*
 * Holds a press command, a long-press command and one parameter shared by both as attached
 * bindable properties, each null until set, with static get and set accessors, while the effect
 * itself is resolved by an id built from a fixed prefix and the class name.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Interaction
{
    /// <summary>
    /// Routes presses and long presses of an element to the commands attached to it. The platform
    /// effect is exported as "TeleService.RequesterClient.LongPressedEffect".
    /// </summary>
    public class LongPressedEffect : RoutingEffect
    {
        public static readonly BindableProperty PressCommandProperty =
            BindableProperty.CreateAttached("PressCommand", typeof(ICommand), typeof(LongPressedEffect), null);

        public static readonly BindableProperty LongPressCommandProperty =
            BindableProperty.CreateAttached("LongPressCommand", typeof(ICommand), typeof(LongPressedEffect), null);

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.CreateAttached("CommandParameter", typeof(object), typeof(LongPressedEffect), null);

        /// <summary>
        /// Because nameof supplies the last part of the id, renaming this class changes the id,
        /// which must keep matching the name the platform effect is exported under.
        /// </summary>
        public LongPressedEffect() : base("TeleService.RequesterClient." + nameof(LongPressedEffect))
        {
        }

        public static ICommand GetPressCommand(BindableObject view)
        {
            // An unset property returns its null default, so callers must handle a missing
            // command.
            return (ICommand)view.GetValue(PressCommandProperty);
        }

        public static void SetPressCommand(BindableObject view, ICommand value)
        {
            view.SetValue(PressCommandProperty, value);
        }

        public static ICommand GetLongPressCommand(BindableObject view)
        {
            return (ICommand)view.GetValue(LongPressCommandProperty);
        }

        public static void SetLongPressCommand(BindableObject view, ICommand value)
        {
            view.SetValue(LongPressCommandProperty, value);
        }

        public static object GetCommandParameter(BindableObject view)
        {
            // The same parameter is shared by the press and long-press commands.
            return view.GetValue(CommandParameterProperty);
        }

        public static void SetCommandParameter(BindableObject view, object value)
        {
            view.SetValue(CommandParameterProperty, value);
        }
    }
}
