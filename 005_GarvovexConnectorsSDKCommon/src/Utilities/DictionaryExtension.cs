using System.Collections.Generic;
using System.Linq;

namespace Garvovex.Connectors.SDK.Common.Utilities

{
    /// <summary>
    /// Helper class to safely add and get elements from a dictionary with a null value and without the host connector to know about the internals of the dictionary.
    /// </summary>
    public static class DictionaryExtension
    {
        /// <summary>
        /// Add to a Dictionary without checking if the key already exists
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dictionary"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void SafeAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            // Adds the key when it is missing and overwrites the value when it is there. A null
            // key still throws, as the dictionary does.
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
                return;
            }

            // Equal to dictionary[key] = value. The ContainsKey branch only picks Add for new
            // keys.
            dictionary[key] = value;
        }

        /// <summary>
        /// Get element from a Dictionary without checking if the key already exists
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dictionary"></param>
        /// <param name="key"></param>
        /// <returns>The element for the provided key or null</returns>
        public static TValue SafeGet<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            // Returns default(TValue) for a missing key, which is null for reference types but 0
            // or false for value types, so those cannot be told apart from a stored default.
            if (!dictionary.ContainsKey(key))
            {
                return default(TValue);
            }

            return dictionary[key];
        }
    }
}
