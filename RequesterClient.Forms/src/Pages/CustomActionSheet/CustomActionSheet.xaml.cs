/*
 * Shows a titled popup list of items, sized to fit the item count up to a cap. It raises
 * ItemSelected with the tapped item, or Closed when it is dismissed by a background tap, the close
 * button or InvokeClosed. Callers subscribe to these events to learn the outcome.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.CustomActionSheet
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomActionSheet : Rg.Plugins.Popup.Pages.PopupPage
    {
        public event EventHandler<object> ItemSelected;
        public event EventHandler Closed;

        public CustomActionSheet(string title, IEnumerable items)
        {
            InitializeComponent();
            TitleLabel.Text = title;
            

            // Guarantee that items is at least an IEnumerableObject so accessing the index is supported.
            var itemsCasted = (items as object[]) ?? items.Cast<object>().ToArray();

            PopupItemList.ItemsSource = itemsCasted;

            // Counts by enumerating the array, so the result equals its length.
            int numberOfItems = 0;
            foreach (var item in itemsCasted)
            {
                numberOfItems++;
            }

            // With a row height of 40, five items need 220 and ten need 420, which the cap below
            // cuts to 300.
            var heightNeeded = (PopupItemList.RowHeight * numberOfItems) + 20;

            // Height of the ListView is capped at 300 (force scroll if more items are added).
            if (heightNeeded > 300)
            {
                heightNeeded = 300;
            }

            PopupItemList.HeightRequest = heightNeeded;
        }

        public void InvokeClosed()
        {
            Closed?.Invoke(this, new EventArgs());
        }

        protected override bool OnBackgroundClicked()
        {
            // The base result only decides whether the popup closes, and Closed is raised either
            // way.
            var closeOnBackgroundClick = base.OnBackgroundClicked();

            Closed?.Invoke(this, new EventArgs());

            return closeOnBackgroundClick;
        }

        private async void OnIssueListItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Unselect so that it's not shown as selected when opening this again.
            PopupItemList.SelectedItem = null;

            // The popup is removed before ItemSelected fires, and this path never raises Closed.
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();

            ItemSelected?.Invoke(this, e.Item);
        }

        private async void OnCloseClicked(object sender, EventArgs e)
        {
            // If PopAsync throws, the exception is swallowed and Closed is not raised.
            try
            {
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
                Closed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Pairs a display title with a value, and both stay settable after construction.
    /// </summary>
    public class CustomActionSheetItem
    {
        public CustomActionSheetItem(string title, string value)
        {
            Title = title;
            Value = value;
        }

        public string Title { get; set; }
        public string Value { get; set; }
    }
}
