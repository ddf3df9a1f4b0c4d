/*
 * Provides a list that guards every read and write of its inner List<T> with a
 * ReaderWriterLockSlim and reports changes through INotifyCollectionChanged and
 * INotifyPropertyChanged. Each mutator takes the write lock, or an upgradeable read lock that it
 * escalates once it must change the list. It updates the list and releases the lock, and only then
 * raises "Count", "Item[]" and collection-changed notifications. Handlers for both events are
 * stored and invoked through one lazily created WeakEventManager, keyed by event name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace SelmeVex.TeleService.RequesterClient.Core.Utils
{
    public class SafeObservableCollection<T> : IList<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing list; every member reads or writes it only while readerWriterLock is held in
        /// some mode.
        /// </summary>
        private readonly List<T> items;

        public SafeObservableCollection()
        {
            items = new List<T>();
        }

        /// <summary>
        /// Copies the source into a new list, so later changes to the source are not seen here; a
        /// null source throws from the List&lt;T&gt; constructor.
        /// </summary>
        public SafeObservableCollection(IEnumerable<T> items)
        {
            this.items = new List<T>(items);
        }

        ~SafeObservableCollection()
        {
            readerWriterLock.Dispose();
        }

        public T this[int index]
        {
            get
            {
                readerWriterLock.EnterReadLock();
                try
                {
                    return items[index];
                }
                finally
                {
                    readerWriterLock.ExitReadLock();
                }
            }
            set
            {
                T original;
                // The upgradeable lock lets this thread read the old value and then escalate to
                // write without another writer getting in between; only one thread can hold it at
                // a time.
                readerWriterLock.EnterUpgradeableReadLock();
                try
                {
                    original = items[index];
                    readerWriterLock.EnterWriteLock();
                    try
                    {
                        items[index] = value;
                    }
                    finally
                    {
                        readerWriterLock.ExitWriteLock();
                    }
                }
                finally
                {
                    readerWriterLock.ExitUpgradeableReadLock();
                }
                // Notifications are raised after every lock is released, so a handler that reads
                // the collection on this thread does not re-enter a lock this thread still holds.
                OnIndexerPropertyChanged();
                OnCollectionChanged(NotifyCollectionChangedAction.Replace, original, value, index);
            }
        }

        public void Add(T item)
        {
            readerWriterLock.EnterWriteLock();
            // The count is read under the write lock, so index is the slot the item lands in:
            // adding to a three-item list reports index 3.
            int index = items.Count;
            try
            {
                items.Add(item);
            }
            finally
            {
                readerWriterLock.ExitWriteLock();
            }
            OnCountPropertyChanged();
            OnIndexerPropertyChanged();
            OnCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
        }

        public void Clear()
        {
            readerWriterLock.EnterWriteLock();
            try
            {
                items.Clear();
            }
            finally
            {
                readerWriterLock.ExitWriteLock();
            }
            OnCountPropertyChanged();
            OnIndexerPropertyChanged();
            // Clear reports a single Reset rather than one Remove per item.
            OnCollectionReset();
        }

        public void CopyTo(T[] array, int index)
        {
            readerWriterLock.EnterReadLock();
            try
            {
                items.CopyTo(array, index);
            }
            finally
            {
                readerWriterLock.ExitReadLock();
            }
        }

        public bool Contains(T item)
        {
            readerWriterLock.EnterReadLock();
            try
            {
                return items.Contains(item);
            }
            finally
            {
                readerWriterLock.ExitReadLock();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            readerWriterLock.EnterReadLock();
            try
            {
                // ToList copies the items under the read lock, so the caller enumerates a
                // snapshot: later changes neither show up nor break the loop, and no lock is held
                // during iteration.
                return items.ToList().GetEnumerator();
            }
            finally
            {
                readerWriterLock.ExitReadLock();
            }
        }

        public int IndexOf(T item)
        {
            readerWriterLock.EnterReadLock();
            try
            {
                return items.IndexOf(item);
            }
            finally
            {
                readerWriterLock.ExitReadLock();
            }
        }

        public void Insert(int index, T item)
        {
            readerWriterLock.EnterWriteLock();
            try
            {
                items.Insert(index, item);
            }
            finally
            {
                readerWriterLock.ExitWriteLock();
            }
            OnCountPropertyChanged();
            OnIndexerPropertyChanged();
            OnCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
        }

        public bool Remove(T item)
        {
            readerWriterLock.EnterUpgradeableReadLock();
            int index = -1;
            try
            {
                // IndexOf finds only the first match: for [a, b, a], Remove(a) removes index 0 and
                // reports Remove at index 0.
                index = items.IndexOf(item);
                if (index >= 0)
                {
                    readerWriterLock.EnterWriteLock();
                    try
                    {
                        items.RemoveAt(index);
                    }
                    finally
                    {
                        readerWriterLock.ExitWriteLock();
                    }
                }
                else
                {
                    // An absent item returns false without raising any notification; the finally
                    // block still releases the upgradeable lock.
                    return false;
                }
            }
            finally
            {
                readerWriterLock.ExitUpgradeableReadLock();
            }
            OnCountPropertyChanged();
            OnIndexerPropertyChanged();
            OnCollectionChanged(NotifyCollectionChangedAction.Remove, item, index);
            return true;
        }

        public int Count
        {
            get
            {
                readerWriterLock.EnterReadLock();
                try
                {
                    return items.Count;
                }
                finally
                {
                    readerWriterLock.ExitReadLock();
                }
            }
        }

        public void RemoveAt(int index)
        {
            T original;
            readerWriterLock.EnterWriteLock();
            try
            {
                // The old item is captured before removal so the Remove event can carry it; an
                // out-of-range index throws here, the lock is released, and no events fire.
                original = items[index];
                items.RemoveAt(index);
            }
            finally
            {
                readerWriterLock.ExitWriteLock();
            }
            OnCountPropertyChanged();
            OnIndexerPropertyChanged();
            OnCollectionChanged(NotifyCollectionChangedAction.Remove, original, index);
        }

        bool ICollection<T>.IsReadOnly
        {
            get { return false; }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            // Handlers are kept under the event's name, which RaiseEvent uses to find them.
            add { eventManager.Value.AddEventHandler(nameof(CollectionChanged), value); }
            remove { eventManager.Value.RemoveEventHandler(nameof(CollectionChanged), value); }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { eventManager.Value.AddEventHandler(nameof(PropertyChanged), value); }
            remove { eventManager.Value.RemoveEventHandler(nameof(PropertyChanged), value); }
        }

        /// <summary>
        /// Field initializers run before either constructor body, so the lock exists even though it
        /// is declared after its first use.
        /// </summary>
        private readonly ReaderWriterLockSlim readerWriterLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Lazy defers creating the manager until the first subscribe or raise; any mutation raises
        /// events and so forces creation.
        /// </summary>
        private readonly Lazy<WeakEventManager> eventManager = new Lazy<WeakEventManager>();

        private void OnCountPropertyChanged()
        {
            eventManager.Value.RaiseEvent(this, new PropertyChangedEventArgs("Count"), nameof(PropertyChanged), true);
        }

        private void OnIndexerPropertyChanged()
        {
            // "Item[]" is the property name bindings watch for indexer changes; it is raised on
            // every mutation because item positions may shift.
            eventManager.Value.RaiseEvent(this, new PropertyChangedEventArgs("Item[]"), nameof(PropertyChanged), true);
        }

        private void OnCollectionReset()
        {
            // A Reset carries no item and an index of -1.
            OnCollectionChanged(NotifyCollectionChangedAction.Reset, null, -1);
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, object item, int index)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, item, index));
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, object oldItem, object newItem, int index)
        {
            // This helper takes old then new, but the args constructor takes the new item before
            // the old one, hence the swapped order here.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, newItem, oldItem, index));
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            eventManager.Value.RaiseEvent(this, args, nameof(CollectionChanged), true);
        }
    }
}
