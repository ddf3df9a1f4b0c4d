/*
 * Label subtype whose empty constructor adds nothing beyond the behavior of Label.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    public class HyperLinkLabel : Label
    {
        public HyperLinkLabel()
        {
        }
    }
}
