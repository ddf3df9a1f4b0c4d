/*
 * A list cell whose layout is defined in its paired XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatViewNotificationMessageTemplate : ViewCell
    {
        public ChatViewNotificationMessageTemplate()
        {
            // Builds the cell's views from the XAML; without this call the cell stays empty.
            InitializeComponent();
        }
    }
}
