using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    /// <summary>
    /// Options list supports dynamic/cascading dropdowns
    /// </summary>
    [DataContract]
    public class OptionsList
    {
        /// <summary>
        /// Starts with an empty list so SortItems and callers adding items never meet a null Items.
        /// </summary>
        public OptionsList()
        {
            // Items always begins empty here; the private setter lets only this class replace the
            // list.
            Items = new List<NameValuePair>();
        }

        /// <summary>
        /// Creates an OptionList with the items provided.
        /// </summary>
        /// <param name="items"></param>
        public OptionsList(IEnumerable<NameValuePair> items)
        {
            // Copies the sequence into a new list, so later changes to the source do not reach
            // Items; a null sequence throws.
            Items = new List<NameValuePair>(items);
        }

        /// <summary>
        /// Gets the list of options items.
        /// </summary>
        /// <value>
        /// The list of options with name and value.
        /// </value>
        [DataMember(Name = "items")]
        public IList<NameValuePair> Items { get; private set; }

        /// <summary>
        /// Sorts the options items by the provided key. By default, sorts by the Name property.
        /// </summary>
        public void SortItems(Func<NameValuePair, string> keySelector = null)
        {
            // With zero or one item there is nothing to sort, and the first-item handling below
            // needs at least one entry.
            if (Items != null && Items.Count > 1)
            {
                // The first item is held back and put back at index 0 after sorting, so it stays
                // on top. For example [Select, C, A] becomes [Select, A, C].
                var first = Items.First();
                // Remove goes through the list's equality check, so this takes out the first entry
                // equal to the held item; that is this entry unless NameValuePair's own equality
                // says otherwise.
                Items.Remove(first);
                // Items is replaced with a new list here, so anyone holding the old Items
                // reference keeps the unsorted list without its first entry.
                Items = Items.OrderBy(keySelector ?? (item => item.Name)).ToList();
                Items.Insert(0, first);
            }
        }

        /// <summary>
        /// This uses the CollectionProperty field to determine whether the collection is
        /// static or dynamic (i.e. its items can be altered according to the value of another foreign Property).
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is static collection; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "isStaticCollection")]
        public bool IsStaticCollection
        {
            // Computed from CollectionProperty: a null or empty value means the options do not
            // depend on another property.
            get { return string.IsNullOrEmpty(CollectionProperty); }
            // The empty setter lets deserialization assign the member without error; the stored
            // value is always recomputed from CollectionProperty.
            set { }
        }

        [DataMember(Name = "collectionProperty")]
        public string CollectionProperty { get; set; }
    }
}
