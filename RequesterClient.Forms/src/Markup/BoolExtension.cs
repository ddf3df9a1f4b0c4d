/*
 * XAML markup extension that supplies a boolean written as its content; both the typed and the
 * untyped ProvideValue return the stored Value unchanged.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Markup
{
	[ContentProperty("Value")]
    [AcceptEmptyServiceProvider]
    public class BoolExtension : IMarkupExtension<bool>
    {
        public bool Value { get; set; }

        public bool ProvideValue(IServiceProvider serviceProvider)
        {
            return Value;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return ProvideValue(serviceProvider);
        }
    }
}
