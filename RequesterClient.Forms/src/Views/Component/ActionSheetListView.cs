/*
 * Xamarin.Forms ListView subclass adding no behavior; its constructor is empty.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public class ActionSheetListView : ListView
    {
        public ActionSheetListView()
        {
        }
    }
}
