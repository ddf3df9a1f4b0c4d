/*
 * Runs LoadNextPageCommand when the ListView shows the last item of its ItemsSource, which lets a
 * view model load the next page while scrolling. Attaching subscribes to ItemAppearing and
 * BindingContextChanged, and detaching removes both. The behavior mirrors the list's
 * BindingContext so that the command binding resolves against the list's view model.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component.Behaviors
{
    public class ListViewPagingBehavior : Behavior<ListView>
    {
        public static readonly BindableProperty LoadNextPageCommandProperty =
            BindableProperty.Create(nameof(LoadNextPageCommand), typeof(ICommand), typeof(ListViewPagingBehavior));

        public ICommand LoadNextPageCommand
        {
            get => (ICommand) GetValue(LoadNextPageCommandProperty);
            set => SetValue(LoadNextPageCommandProperty, value);
        }

        protected override void OnAttachedTo(ListView bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.ItemAppearing += BindableItemAppearing;
            bindable.BindingContextChanged += BindableBindingContextChanged;
        }

        protected override void OnDetachingFrom(ListView bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.ItemAppearing -= BindableItemAppearing;
            bindable.BindingContextChanged -= BindableBindingContextChanged;
            BindingContext = null;
        }

        private void BindableBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = (sender as BindableObject)?.BindingContext;
        }

        private void BindableItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            if (e.Item == null || !(sender is ListView listView))
            {
                return;
            }

            // A source that is not an IEnumerable<object>, such as a list of value types, gives
            // null here, so no command runs.
            var items = listView.ItemsSource as System.Collections.Generic.IEnumerable<object>;
            // Compares object references, and Last walks the source on each appearing item;
            // scrolling back to the last item fires the command again.
            if (items?.Last() == e.Item)
            {
                LoadNextPageCommand?.Execute(null);
            }
        }
    }
}
