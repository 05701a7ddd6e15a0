using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Services
{
    /// <summary>
    /// Holds Items and DefaultValue for setting properties of select input types, like "select", "checkedlist" and "radio"
    /// </summary>
    public class ItemsData
    {
        /// <summary>
        /// Items is fixed once built; only DefaultValue can change later. A null default means none
        /// is set.
        /// </summary>
        public ItemsData(IEnumerable<NameValuePair> items, string defaultValue = null)
        {
            Items = items;
            DefaultValue = defaultValue;
        }

        public IEnumerable<NameValuePair> Items { get; private set; }

        public string DefaultValue { get; set; }
    }
}
