/*
 * A ListView with a scrolled-to-top event, raised only when a caller invokes InvokeScrolledToTop,
 * and a string property that, when set, builds the group header binding from a path.
 */
using System;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views
{
    public class StyledListView : ListView
    {
        public StyledListView(ListViewCachingStrategy caching) : base(caching)
        {
        }

        public StyledListView()
        {
        }

        /// <summary>
        /// Handlers receive the list as sender and the first visible item as the event argument.
        /// </summary>
        public event EventHandler<object> ScrolledToTop;

        public void InvokeScrolledToTop(object firstVisibleItem)
        {
            ScrolledToTop?.Invoke(this, firstVisibleItem);
        }

        public static readonly BindableProperty GroupDisplayBindingPathProperty = BindableProperty.Create(
            nameof(StyledListView), 
            typeof(string), 
            typeof(StyledListView), 
            string.Empty,
            BindingMode.OneWay,
            null,
            HandleGroupDisplayBindingPathChanged);

        private static void HandleGroupDisplayBindingPathChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Null or empty paths are ignored, so clearing the property leaves the previous
            // GroupDisplayBinding in place; a path such as "Key" becomes new Binding("Key").
            if (bindable is StyledListView b && newValue != null && newValue.ToString() != string.Empty)
            {
                b.GroupDisplayBinding = new Binding(newValue.ToString());
            }
        }

        public string GroupDisplayBindingPath
        {
            get { return (string) GetValue(GroupDisplayBindingPathProperty); }
            set { SetValue(GroupDisplayBindingPathProperty, value); }
        }
    }
}
