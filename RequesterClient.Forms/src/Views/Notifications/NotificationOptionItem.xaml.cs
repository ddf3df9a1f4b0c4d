/*
 * A notification item with an image, text and accept and decline buttons, which fixes its height
 * at 108 and hides those controls before the base close.
 */
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Notifications
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationOptionItem : BaseNotificationItem
    {
        public NotificationOptionItem()
        {
            InitializeComponent();
        }

        protected override double NotificationItemHeight { get => 108d; }

        public override Task CloseAnimated()
        {
            // The controls are hidden before the base close task is created, so they are invisible
            // when it starts.
            Image.IsVisible = false;
            AcceptButton.IsVisible = false;
            DeclineButton.IsVisible = false;
            TextLabel.IsVisible = false;

            return base.CloseAnimated();
        }
    }
}
