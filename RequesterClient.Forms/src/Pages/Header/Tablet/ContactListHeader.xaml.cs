using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header.Tablet
{
    /// <summary>
    /// ContactListHeader
    /// 
    /// Implemented as a content template so it can be replaceable. 
    /// </summary>
    public partial class ContactListHeader : ControlTemplate
    {
        public ContactListHeader()
        {
            // The XAML expects the templated page to have HeaderTitle and a context with
            // AddContactCommand and ShowSmartHelpCommand.
            this.InitializeComponent();
        }
    }
}
