using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Header.Tablet
{
    /// <summary>
    /// EmptyHeader
    /// 
    /// Implemented as a content template so it can be replaceable. 
    /// </summary>
    public partial class EmptyHeader : ControlTemplate
    {
        public EmptyHeader()
        {
            // NotificationView follows the presenter in one grid cell, so it draws over the page's
            // top.
            this.InitializeComponent();
        }
    }
}
