/*
 * Extends ObservableCollection so consumers hear about property changes inside items, not only
 * additions and removals. Each added item gets this collection's handler attached to its
 * PropertyChanged event, and each removed item has it detached. Every item change is raised again
 * as ItemChanged, carrying the item and the property name.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    [SuppressMessage("Microsoft.Design", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "Fully Observable is correlated with the observable collection rather than the enumerable or list")]
    internal sealed class FullyObservableCollection<T> : ObservableCollection<T>, ICollectionItemPropertyChanged<T>
                                                  where T : INotifyPropertyChanged
    {
        public event EventHandler<ItemChangedEventArgs<T>> ItemChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            // Replace actions fill both NewItems and OldItems, so the new item is hooked and the
            // old one unhooked. Items must be non-null because each one is dereferenced.
            if (e.NewItems != null)
                foreach (Object item in e.NewItems)
                    (item as INotifyPropertyChanged).PropertyChanged += this.ItemPropertyChanged;
            if (e.OldItems != null)
                foreach (Object item in e.OldItems)
                    (item as INotifyPropertyChanged).PropertyChanged -= this.ItemPropertyChanged;
        }

        protected override void ClearItems()
        {
            // Clear raises a Reset notification without OldItems, so the handlers must be detached
            // here before the base removes the items.
            foreach (T item in this)
                item.PropertyChanged -= this.ItemPropertyChanged;
            base.ClearItems();
        }

        private void ItemPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            ItemChangedEventArgs<T> args = new ItemChangedEventArgs<T>((T)sender, e.PropertyName);
            this.ItemChanged?.Invoke(this, args);
        }
    }

    internal class ItemChangedEventArgs<T>
    {
        public T ChangedItem { get; }
        public string PropertyName { get; }

        public ItemChangedEventArgs(T changedItem, string propertyName)
        {
            this.ChangedItem = changedItem;
            this.PropertyName = propertyName;
        }
    }
}
