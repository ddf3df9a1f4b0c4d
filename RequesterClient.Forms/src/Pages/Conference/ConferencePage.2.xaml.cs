using Rg.Plugins.Popup.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference
{
    public partial class ConferencePage : BasePage
    {
    }
}
