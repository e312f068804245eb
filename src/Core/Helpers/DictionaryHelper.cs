/*
 * Adds the key or overwrites its value, where Add would throw on a duplicate.
 */
using System.Collections.Generic;

namespace Elvavex.Helpers
{
    public static class DictionaryHelper
    {
        public static void SetValue<K, V>(this IDictionary<K, V> dictionary, K key, V value) => dictionary[key] = value;
    }
}
