/*
 * Stack layout that mirrors a collection of notifications as animated child items and forwards
 * item taps to commands. ItemsSource, ClickCommand and CloseCommand bind to Notifications,
 * ClickNotificationCommand and CloseNotificationCommand on the templated parent's binding context,
 * then on the view's own binding context once it has one. A new ItemsSource rebuilds the children,
 * and an ObservableCollection is also watched so adds, removals and resets are applied one by one
 * on the main thread. Each child item is subscribed when added and unsubscribed when removed, and
 * its Clicked and CloseClicked events run the matching command with the item's notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Notifications
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationView : StackLayout
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(
                nameof(ItemsSource),
                typeof(System.Collections.IEnumerable),
                typeof(NotificationView),
                null,
                BindingMode.OneWay,
                null,
                OnItemsSourceChanged);

        /// <summary>
        /// A null new value returns early and leaves the current children in place.
        /// </summary>
        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var notificationsView = bindable as NotificationView;

            if (notificationsView == null || newValue == null)
            {
                return;
            }

            // Unsubscribing the old collection stops its later changes from editing this view's
            // children.
            if (oldValue is ObservableCollection<Notification> oldCollection)
            {
                // Remove the CollectionChange event handler from the old value
                oldCollection.CollectionChanged -= notificationsView.OnNotificationsCollectionChanged;
            }

            switch (newValue)
            {
                // This case must stay before the IEnumerable case, since an ObservableCollection
                // also matches that one and would then be shown without being watched; removing
                // before adding keeps one handler when the same collection is set again.
                case ObservableCollection<Notification> newCollection:
                    newCollection.CollectionChanged -= notificationsView.OnNotificationsCollectionChanged;
                    newCollection.CollectionChanged += notificationsView.OnNotificationsCollectionChanged;
                    notificationsView.Initialize(newCollection);
                    break;

                // A plain sequence is shown once and not tracked; a source of any other type
                // matches neither case and is ignored.
                case IEnumerable<Notification> collection:
                    notificationsView.Initialize(collection);
                    break;
            }
        }

        public static readonly BindableProperty ClickCommandProperty = BindableProperty.Create(
            nameof(NotificationView.ClickCommand),
            typeof(ICommand),
            typeof(NotificationView)
        );

        public static readonly BindableProperty CloseCommandProperty = BindableProperty.Create(
            nameof(NotificationView.CloseCommand),
            typeof(ICommand),
            typeof(NotificationView)
        );

        public ICommand ClickCommand
        {
            get => (ICommand) GetValue(ClickCommandProperty);
            set => SetValue(ClickCommandProperty, value);
        }

        public ICommand CloseCommand
        {
            get => (ICommand) GetValue(CloseCommandProperty);
            set => SetValue(CloseCommandProperty, value);
        }

        public System.Collections.IEnumerable ItemsSource
        {
            get => (System.Collections.IEnumerable) GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public NotificationView()
        {
            InitializeComponent();
            // Until the view has its own binding context, the three properties read from the
            // templated parent's binding context.
            SetBinding(ItemsSourceProperty,
                new Binding("BindingContext.Notifications", source: RelativeBindingSource.TemplatedParent));
            SetBinding(CloseCommandProperty, new Binding("BindingContext.CloseNotificationCommand",
                source: RelativeBindingSource.TemplatedParent));
            SetBinding(ClickCommandProperty, new Binding("BindingContext.ClickNotificationCommand",
                source: RelativeBindingSource.TemplatedParent));
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // The templated-parent bindings are dropped and the same three properties are bound by
            // path on this view's own binding context.
            RemoveBinding(ItemsSourceProperty);
            RemoveBinding(CloseCommandProperty);
            RemoveBinding(ClickCommandProperty);
            SetBinding(ItemsSourceProperty, new Binding("Notifications"));
            SetBinding(CloseCommandProperty, new Binding("CloseNotificationCommand"));
            SetBinding(ClickCommandProperty, new Binding("ClickNotificationCommand"));
        }

        private void Initialize(IEnumerable<Notification> notifications)
        {
            ClearNotifications();
            // Copied to an array so the source is enumerated once before any child is added.
            var initialNotifications = notifications.ToArray();
            foreach (var notification in initialNotifications)
            {
                AddNotification(notification);
            }
        }

        private void ClearNotifications()
        {
            // Only notification items are removed, so any other children stay; ToArray is needed
            // because Children changes inside the loop.
            foreach (var notificationItem in Children.OfType<BaseNotificationItem>().ToArray())
            {
                notificationItem.Clicked -= OnNotificationItemClicked;
                notificationItem.CloseClicked -= OnNotificationItemCloseClicked;
                Children.Remove(notificationItem);
            }
        }

        private BaseNotificationItem AddNotification(Notification item)
        {
            BaseNotificationItem notificationItem;
            // Example: a LocalAppNotification with HasTwoButtons gets an option item; every other
            // notification, including a LocalAppNotification without two buttons, gets a standard
            // item.
            if (item is LocalAppNotification localNotification && localNotification.HasTwoButtons)
            {
                notificationItem = new NotificationOptionItem();
            }
            else
            {
                notificationItem = new NotificationStandardItem();
            }

            notificationItem.BindingContext = item;
            notificationItem.Clicked += OnNotificationItemClicked;
            notificationItem.CloseClicked += OnNotificationItemCloseClicked;
            Children.Add(notificationItem);
            return notificationItem;
        }


        private void OnNotificationsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Only Add, Remove and Reset are handled; Replace and Move leave the children
                // unchanged.
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Reset:
                    {
                        // In every handled case, changes to Children go through
                        // Device.BeginInvokeOnMainThread, so they run on the UI thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ClearNotifications();
                            UpdateChildrenLayout();
                        });
                        break;
                    }
                    case NotifyCollectionChangedAction.Add:
                    {
                        // Add new notifications
                        if (e.NewItems == null) return;
                        // Each new notification gets its own queued action that adds, lays out and
                        // animates it.
                        foreach (Notification newItem in e.NewItems)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                var item = AddNotification(newItem);
                                // Update Layout before Animation to fetch notificationview height
                                UpdateChildrenLayout();
                                // Animated view when created
                                await item.ShowAnimated();
                            });
                        }

                        break;
                    }

                    case NotifyCollectionChangedAction.Remove:
                    {
                        // Remove notifications existing in OldItems[] property
                        foreach (var notificationItem in Children.Where(view =>
                                e.OldItems.Contains(view.BindingContext))
                            .Cast<BaseNotificationItem>())
                        {
                            // Events are detached at once so a tap during the closing animation
                            // runs no command; the child is removed only after the animation
                            // finishes.
                            notificationItem.Clicked -= OnNotificationItemClicked;
                            notificationItem.CloseClicked -= OnNotificationItemCloseClicked;
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await notificationItem.CloseAnimated();
                                Children.Remove(notificationItem);
                                // Update Layout after Animation to fetch notificationview height
                                UpdateChildrenLayout();
                            });
                        }

                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnNotificationItemClicked(object sender, EventArgs e)
        {
            if (sender is BaseNotificationItem item)
            {
                // The command parameter is the item's notification; with no command bound the tap
                // does nothing.
                ClickCommand?.Execute(item.BindingContext);
            }
        }

        private void OnNotificationItemCloseClicked(object sender, EventArgs e)
        {
            if (sender is BaseNotificationItem item)
            {
                // Same as the click handler, but the close button runs CloseCommand.
                CloseCommand?.Execute(item.BindingContext);
            }
        }
    }
}
