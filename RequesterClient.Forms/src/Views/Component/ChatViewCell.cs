/*
 * Empty ViewCell subclass used as the common base for chat cells.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public class ChatViewCell : ViewCell
    {
        public ChatViewCell() : base()
        {
        }
    }
}
