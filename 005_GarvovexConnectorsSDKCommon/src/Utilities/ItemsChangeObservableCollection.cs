using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    /// <summary>
    /// This observable collection is used to be able to detect the change on the object that are being modified.
    /// There are cases on the connectors to observe the PropertyChanged implementation generated on the Database Cconnections settings per example.
    /// </summary>
    /// <typeparam name="T">A object that implents Oberservable collection and therefore INotifyPropertyChanged</typeparam>
    public class ItemsChangeObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        /// <summary>
        /// Adds each of the given items to the collection.
        /// </summary>
        /// <param name="items"></param>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                // Each Add raises its own CollectionChanged event, so adding n items gives n
                // notifications, and each one subscribes to its item.
                this.Add(item);
            }
        }

        /// <summary>
        /// Raised when a property of an item in the collection changes.
        /// </summary>
        public event PropertyChangedEventHandler ItemPropertyChanged;

        private void OnItemPropertyChanged(T sender, PropertyChangedEventArgs e)
        {
            if (ItemPropertyChanged != null)
            {
                ItemPropertyChanged(sender, e);
            }
        }

        /// <summary>
        /// The subscription work runs before base, so handlers reacting to the change already get
        /// item events from the new items.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            //
            // Add event handler to the new collection
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                RegisterPropertyChanged(e.NewItems);
            }
            //
            // Remove event handler from the old collection
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // A Move action adds and removes no items, so the subscriptions stay as they are.
                UnRegisterPropertyChanged(e.OldItems);
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                UnRegisterPropertyChanged(e.OldItems);
                RegisterPropertyChanged(e.NewItems);
            }

            base.OnCollectionChanged(e);
        }

        /// <summary>
        /// Clear raises a Reset event with no old items, so the handlers must be removed here
        /// before the items are gone.
        /// </summary>
        protected override void ClearItems()
        {
            UnRegisterPropertyChanged(this);
            base.ClearItems();
        }

        private void RegisterPropertyChanged(System.Collections.IList items)
        {
            //
            // Add event handler to the new collection
            foreach (INotifyPropertyChanged item in items)
            {
                if (item != null)
                {
                    // An item added twice gets two subscriptions and raises ItemPropertyChanged
                    // twice for each change.
                    item.PropertyChanged += new PropertyChangedEventHandler(item_PropertyChanged);
                }
            }
        }

        private void UnRegisterPropertyChanged(System.Collections.IList items)
        {
            //
            // Remove event handler from the old collection
            foreach (INotifyPropertyChanged item in items)
            {
                if (item != null)
                {
                    // Removing uses a new delegate that is equal to the added one, because it
                    // wraps the same method on the same instance.
                    item.PropertyChanged -= new PropertyChangedEventHandler(item_PropertyChanged);
                }
            }
        }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The sender is cast to T, which holds because only items of this collection are
            // subscribed.
            OnItemPropertyChanged((T)sender, e);
        }
    }
}
