using Rg.Plugins.Popup.Extensions;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Model;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Annotations;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference._3Dot_Menu;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference.AR;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference.Observer;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference.Specialist;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference.Specialist.SubMenu;
using SelmeVex.TeleService.RequesterClient.Forms.Views;
using Remote.Sdk.Video;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Conference
{
    public partial class ConferencePage : BasePage
    {
    }
}
