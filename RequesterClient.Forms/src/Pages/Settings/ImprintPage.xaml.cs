/*
 * Code-behind for the ImprintPage XAML view, a PageView subclass that adds no logic beyond
 * building its markup-defined content when constructed.
 */
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Settings;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;
using Xamarin.Forms.Internals;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Settings
{
	public partial class ImprintPage : PageView
	{
		/// <summary>
		/// InitializeComponent is generated from the page's XAML and must run here, or the page's
		/// declared elements are never created.
		/// </summary>
		public ImprintPage() => InitializeComponent();
	}
}
