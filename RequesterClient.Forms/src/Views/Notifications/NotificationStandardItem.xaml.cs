/*
 * Code-behind for a notification item view: it loads its XAML layout and gives its base class a
 * fixed item height of 44.
 */
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Notifications
{
    public partial class NotificationStandardItem : BaseNotificationItem
    {
        public NotificationStandardItem()
        {
            // Builds the controls declared in the matching XAML file, so they exist only after
            // this call.
            InitializeComponent();
        }

        protected override double NotificationItemHeight => 44;
    }
}
