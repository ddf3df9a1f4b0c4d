/*
 * Read-only view over a SafeObservableCollection: reads go through the base ReadOnlyCollection to
 * the wrapped collection's locked members, while event subscriptions are handed straight to the
 * wrapped collection.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SelmeVex.TeleService.RequesterClient.Core.Utils
{
    public class SafeReadOnlyObservableCollection<T> : ReadOnlyCollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        public SafeReadOnlyObservableCollection(SafeObservableCollection<T> observableCollection) : base(observableCollection)
        {
            wrappedCollection = observableCollection;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            // Handlers attach directly to the wrapped collection, so the sender they receive is
            // that collection, not this wrapper.
            add { wrappedCollection.CollectionChanged += value; }
            remove { wrappedCollection.CollectionChanged -= value; }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { wrappedCollection.PropertyChanged += value; }
            remove { wrappedCollection.PropertyChanged -= value; }
        }

        /// <summary>
        /// Typed reference kept for forwarding the events.
        /// </summary>
        private readonly SafeObservableCollection<T> wrappedCollection;
    }
}
