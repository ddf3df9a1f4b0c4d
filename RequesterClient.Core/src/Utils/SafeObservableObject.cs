/*
 * Base class for objects that notify property changes, storing PropertyChanged handlers in a
 * lazily created WeakEventManager and raising through it. The Set overloads assign a backing field
 * and raise the notification only when the value actually changes. Each overload gets the property
 * name differently and passes it to the string-named one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace SelmeVex.TeleService.RequesterClient.Core.Utils
{
    public abstract class SafeObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { EventManager.AddEventHandler(nameof(PropertyChanged), value); }
            remove { EventManager.RemoveEventHandler(nameof(PropertyChanged), value); }
        }

        /// <summary>
        /// Created on first access through EventManager, whether by a subscribe or a raise.
        /// </summary>
        private readonly Lazy<WeakEventManager> lazyEventManager = new Lazy<WeakEventManager>();
        protected WeakEventManager EventManager { get { return lazyEventManager.Value; } }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when this is called from a setter
        /// with no argument.
        /// </summary>
        public virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            EventManager.RaiseEvent(this, new PropertyChangedEventArgs(propertyName), nameof(PropertyChanged), true);
        }

        protected bool Set<T>(string propertyName, ref T field, T newValue)
        {
            // Uses the default equality comparer: setting a string field holding "a" to "a" again
            // returns false and raises nothing.
            if (!EqualityComparer<T>.Default.Equals(field, newValue))
            {
                field = newValue;
                RaisePropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        protected bool Set<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            return Set(propertyName, ref field, newValue);
        }

        /// <summary>
        /// MVVM Light style: the property name comes from the expression, as in Set(() => Name, ref
        /// name, value).
        /// </summary>
        protected bool Set<T>(Expression<Func<T>> propertyExpression, ref T field, T newValue)
        {
            // The cast needs a member-access body such as () => Name; any other lambda body throws
            // InvalidCastException.
            return Set(((MemberExpression)propertyExpression.Body).Member.Name, ref field, newValue);
        }
    }
}
