/*
 * XAML markup extension that resolves a static member through a wrapped StaticExtension and parses
 * that member's value as a hex color. Member reads and writes the wrapped extension's member
 * directly.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace SelmeVex.TeleService.RequesterClient.Forms.Markup
{
    [ContentProperty("Member")]
    public class ColorExtension : IMarkupExtension<Color>
    {
        private readonly StaticExtension staticExtension = new StaticExtension();

        public string Member
        {
            get { return staticExtension.Member; }
            set { staticExtension.Member = value; }
        }

        public Color ProvideValue(IServiceProvider serviceProvider)
        {
            // The `as string` cast turns a member value that is not a string into null before it
            // is parsed.
            return Color.FromHex(staticExtension.ProvideValue(serviceProvider) as string);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return ProvideValue(serviceProvider);
        }
    }
}
