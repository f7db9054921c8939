/*
 * Implements WeakDictionary's enumeration and collection members through one enumerator that walks
 * the bucket lists in dictionary. It skips entries whose weakly held key, or weak value, is gone.
 * Keys, Values, Count and CopyTo each re-enumerate in a full pass, so their results can shrink
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.Utilities
{
    public partial class WeakDictionary<K, V>
    {
        /// <summary>Enumerates a snapshot of the entries whose key (and, if weak, value) is still alive.</summary>
        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            // ToList copies all entries first, so the loop runs over a copy rather than over the
            // live buckets.
            foreach (var entry in dictionary.Values.SelectMany(bucket => bucket).ToList())
            {
                object key = entry.Key.Target, value = weakValues ? ((WeakReference)entry.Value).Target : entry.Value;
                if (key != null && value != null)
                    yield return new KeyValuePair<K, V>((K)key, (V)value);
            }
        }

        public ICollection<K> Keys => this.Select(e => e.Key).ToList();

        public ICollection<V> Values => this.Select(e => e.Value).ToList();

        public int Count => Enumerable.Count(this);

        public void Add(KeyValuePair<K, V> item) => Add(item.Key, item.Value);

        public bool Contains(KeyValuePair<K, V> item) => TryGetValue(item.Key, out V value) && Equals(value, item.Value);

        public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);

        /// <summary>
        /// This removes the key only when it is present with an equal value.
        /// </summary>
        public bool Remove(KeyValuePair<K, V> item) => Contains(item) && Remove(item.Key);
    }
}
