/*
 * Shows two views side by side in mainGrid: master in column 1 and detail in column 3 of row 0.
 * The setters add or remove views in the grid and call each PageView's appearing and disappearing
 * hooks.
 */
using SelmeVex.TeleService.RequesterClient.Core.ViewModel;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Common
{
	public partial class SplitPage : BasePage
	{
	    private View master;
	    
	    public View Master
	    {
	        get => master;
	        set
	        {
	            if (master == value) return;

	            if (master != null)
	            {
	                mainGrid.Children.Remove(master);
                    
	                (master as PageView)?.CustomOnDisappearing();
	            }

	           master = value;
	            
	            if (master != null)
	            {
                    mainGrid.Children.Add(master, 1, 0);
                    
                    (master as PageView)?.CustomOnAppearing();
                }

	            // A new master clears the detail, so Master must be set before Detail.
	            if (detail != null)
	            {
	                mainGrid.Children.Remove(detail);

	                (detail as PageView)?.CustomOnDisappearing();

	                detail = null;
                }
	        }
	    }
	    
	    private View detail;
	    
	    public View Detail
	    {
	        get => detail;
	        set
	        {
	            if (detail == value) return;

	            if (detail != null)
	            {
	                // An invisible incoming view counts as a hidden child already in the grid, so
	                // the old detail is removed; otherwise the old detail is only hidden and stays
	                // in the grid.
	                if (value != null && !value.IsVisible)
	                    mainGrid.Children.Remove(detail);
	                else
	                    detail.IsVisible = false;
	                
	                (detail as PageView)?.CustomOnDisappearing();
	            }

	            detail = value;
	            
	            if (detail != null)
	            {
	                // A visible view is added to column 3; a hidden one is only shown again, so it
	                // must already be a grid child.
	                if (detail.IsVisible)
	                    mainGrid.Children.Add(detail, 3, 0);
	                else
	                    detail.IsVisible = true;
	                
	                (detail as PageView)?.CustomOnAppearing();
	            }
	        }
	    }
	    
		public SplitPage()
		{
			InitializeComponent();
		}
    }
}
