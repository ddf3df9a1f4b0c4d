/*
 * Content view used as the body of single and split pages. It carries its own header title and
 * smart-help flag, plus two empty hooks that the hosting page calls on appearing and disappearing.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Common
{
	public partial class PageView : ContentView
	{
	    public static readonly BindableProperty HeaderTitleProperty = BindableProperty.Create(nameof(HeaderTitle), typeof(string), typeof(PageView), string.Empty, BindingMode.TwoWay);
	    public string HeaderTitle
	    {
	        get => (string)GetValue(HeaderTitleProperty);
	        set => SetValue(HeaderTitleProperty, value);
	    }
	    
	    public static readonly BindableProperty ShowSmartHelpProperty = BindableProperty.Create(nameof(ShowSmartHelp), typeof(bool), typeof(PageView), true, BindingMode.TwoWay);
	    public bool ShowSmartHelp {
	        get => (bool)GetValue(ShowSmartHelpProperty);
	        set => SetValue(ShowSmartHelpProperty, value);
	    }
	    
	    public PageView ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Empty by default, so overrides need not call the base method.
		/// </summary>
		public virtual void CustomOnAppearing()
		{
		}

		public virtual void CustomOnDisappearing()
		{
		}
    }
}
