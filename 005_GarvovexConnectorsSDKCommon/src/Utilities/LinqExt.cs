using System;
using System.Collections.Generic;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public static class LinqExt
    {
        /// <summary>
        /// Allows the host collector to do other things in between steps of the select execution chain.
        /// </summary>
        public static IEnumerable<TSource> Do<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
        {
            // This is lazy, so the action runs only as items are enumerated, and again on each
            // further enumeration.
            foreach (TSource item in source)
            {
                action(item);
                yield return item;
            }
        }

        /// <summary>
        /// Runs the action on each item at once (unlike the lazy Do).
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// The ICollection interface does not respect the order of items in a List object when the Add, Insert, Remove oor RemoveAt methods are called.
        /// </summary>
        public static void Swap<T>(this ICollection<T> collection, T oldValue, T newValue)
        {
            // For lists, the new value takes the old one's place. If oldValue is missing, IndexOf
            // returns -1 and RemoveAt throws.
            if (collection is IList<T>)
            {
                int index = ((IList<T>)collection).IndexOf(oldValue);
                ((IList<T>)collection).RemoveAt(index);
                ((IList<T>)collection).Insert(index, newValue);
            }
            else
            {
                // For other collections the position is not kept. If oldValue is missing, nothing
                // is removed but newValue is still added.
                collection.Remove(oldValue);
                collection.Add(newValue);
            }
        }
    }
}
