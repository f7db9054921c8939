/*
 * Maps keys to values without keeping the keys alive. Entries are grouped in lists keyed by the
 * key's hash code. Each entry holds a WeakReference to the key plus either the value itself or a
 * WeakReference to it. Within a bucket, a key is matched by Object.Equals against the live key
 * target. Entries whose key was collected are pruned whenever Add, Remove, ContainsKey or
 * TryGetValue touches their bucket, while CleanUp sweeps every bucket and drops the empty ones; no
 * locking is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.Utilities
{
    /// <summary>
    /// An implementation of a dictionary that kind of works weakly for its keys and optionally for its values.
    /// The dictionary will hold a WeakReference to its key, and a strong or WeakReference to its value.
    /// This basically means that the key is compared by its reference, even if the implementation of the key does not do that.
    /// When the key is collected by the garbage collector, a cleanup is required, which is done internally when executing any action,
    /// or explicitly when CleanUp is called.
    /// If the values are strong references, a subsequent lookup may fail, although the key is present, if the value has been collected by the GC.
    /// Needs cleanup as well when being left unchecked.
    /// </summary>
    /// <typeparam name="K">The type of the key</typeparam>
    /// <typeparam name="V">The type of the value</typeparam>
    public partial class WeakDictionary<K, V> : IDictionary<K, V>
    {
        /// <summary>
        /// The outer key is key.GetHashCode(). The Object slot holds a WeakReference when
        /// weakValues is set and the value itself otherwise, and every reader must cast according
        /// to that flag.
        /// </summary>
        private readonly Dictionary<Int32, List<KeyValuePair<WeakReference, Object>>> dictionary = 
            new Dictionary<Int32, List<KeyValuePair<WeakReference, Object>>>();
        /// <summary>
        /// Fixed at construction, since the shape of every stored value slot depends on it.
        /// </summary>
        private readonly Boolean weakValues = true;

        /// <summary>
        /// Creates a new dictionary.
        /// </summary>
        /// <param name="weakValues">If true, the values are held as a WeakReference, otherwise strong. Default is true.</param>
        public WeakDictionary(Boolean weakValues = true)
        {
            this.weakValues = weakValues;
        }

        /// <summary>
        /// Adds a new value to the dictionary.
        /// If the key is already present in the dictionary, the existing value is replaced (even if it is not equal to the old value).
        /// </summary>
        /// <param name="key">The key for hash</param>
        /// <param name="value">the value to add</param>
        public void Add(K key, V value)
        {
            ArgumentChecker.CheckNotNull(key, "key");

            // A null value removes the key
            if (value == null)
            {
                Remove(key);
                return;
            }

            List<KeyValuePair<WeakReference, Object>> bucket = null;
            if (!dictionary.TryGetValue(key.GetHashCode(), out bucket))
            {
                bucket = new List<KeyValuePair<WeakReference, Object>>();
                dictionary.Add(key.GetHashCode(), bucket);
            }
            // Removes dead entries and any entry whose key equals the new one, so a bucket holds
            // at most one entry per key: Add(k, v1) followed by Add(k, v2) leaves a single entry
            // holding v2.
            bucket.RemoveAll(obj => !obj.Key.IsAlive || Object.Equals(key, obj.Key.Target));
            KeyValuePair<WeakReference, Object> toAdd;
            // With weak values, the value can be collected while the key is still alive;
            // TryGetValue then reports the key as missing.
            if (weakValues)
                toAdd = new KeyValuePair<WeakReference, Object>(new WeakReference(key), new WeakReference(value));
            else
                toAdd = new KeyValuePair<WeakReference, Object>(new WeakReference(key), value);
            bucket.Add(toAdd);
        }

        /// <summary>
        /// Tests if the dictionary contains the specified key.
        /// </summary>
        /// <param name="key">the key to search for</param>
        /// <returns></returns>
        public Boolean ContainsKey(K key)
        {
            K nonnullKey = key;
            ArgumentChecker.CheckNotNull(nonnullKey, "key");

            // Find item
            List<KeyValuePair<WeakReference, Object>> bucket = null;
            dictionary.TryGetValue(nonnullKey.GetHashCode(), out bucket);
            if (bucket == null)
                return false;
            Boolean changed = false;
            // Any stops at the first match, so only dead entries met before that point set changed
            // and cause the bucket to be pruned.
            Boolean contains = bucket.Any(kvp =>
            {
                changed = changed || !kvp.Key.IsAlive;
                return kvp.Key.IsAlive && Object.Equals(nonnullKey, kvp.Key.Target);
            });
            if (changed)
                RemoveUnAliveBuckets(bucket);
            return contains;
        }

        /// <summary>
        /// Drops entries whose key target is gone; the bucket stays in the outer dictionary even
        /// when it becomes empty, and only CleanUp removes it.
        /// </summary>
        private void RemoveUnAliveBuckets(List<KeyValuePair<WeakReference, Object>> bucket)
        {
            bucket.RemoveAll(kvp => !kvp.Key.IsAlive);
        }

        /// <summary>
        /// Perform a cleanup of an existing non-alive references.
        /// </summary>
        /// <returns>number of removed references</returns>
        public Int32 CleanUp()
        {
            List<Int32> removeedEmptyKeys = new List<Int32>();
            // Outer keys are collected here and removed in a second loop, because removing from
            // the dictionary while enumerating its Keys would throw.
            foreach (Int32 key in dictionary.Keys)
            {
                List<KeyValuePair<WeakReference, Object>> bucket = null;
                if (dictionary.TryGetValue(key, out bucket))
                {
                    RemoveUnAliveBuckets(bucket);
                    if (bucket.Count == 0)
                        removeedEmptyKeys.Add(key);
                }
            }
            foreach (Int32 key in removeedEmptyKeys)
            {
                dictionary.Remove(key);
            }
            // Counts hash buckets dropped for being empty, not entries. Three dead keys sharing
            // one bucket count as one, and a bucket that still holds a live key counts as zero
            // even if dead entries were pruned from it.
            return removeedEmptyKeys.Count;
        }

        /// <summary>
        /// Tries to remove an item for the specific key from this dictionary.
        /// </summary>
        /// <param name="key">the key to search for</param>
        public Boolean Remove(K key)
        {
            K nonnullKey = key;
            ArgumentChecker.CheckNotNull(nonnullKey, "key");

            // Find bucket
            List<KeyValuePair<WeakReference, Object>> bucket = null;
            dictionary.TryGetValue(nonnullKey.GetHashCode(), out bucket);
            // Reports false when no bucket or live entry exists for the key, so the result tells
            // whether anything was removed.
            if (bucket == null)
                return false;

            //If this key is found
            Boolean removed = false;
            bucket.RemoveAll(kvp =>
            {
                Boolean match = kvp.Key.IsAlive && Object.Equals(nonnullKey, kvp.Key.Target);
                removed = removed || match;
                return !kvp.Key.IsAlive || match;
            });
            return removed;
        }

        /// <summary>
        /// Tries to get a value for a specified key from this dictionary.
        /// </summary>
        /// <param name="key">the key to search for</param>
        /// <param name="value">When this method completes and returns true this will contain the value for the specified key</param>
        public Boolean TryGetValue(K key, out V value)
        {
            K nonnullKey = key;
            ArgumentChecker.CheckNotNull(nonnullKey, "key");

            // Find item
            List<KeyValuePair<WeakReference, Object>> bucket = null;
            dictionary.TryGetValue(nonnullKey.GetHashCode(), out bucket);
            if (bucket == null)
            {
                value = default(V);
                return false;
            }
            Boolean changed = false;
            // When nothing matches, FirstOrDefault yields a default pair whose Key is null, and
            // the check below uses that to detect a miss.
            KeyValuePair<WeakReference, Object> found = bucket.FirstOrDefault(kvp =>
            {
                changed = changed || !kvp.Key.IsAlive;
                return kvp.Key.IsAlive && Object.Equals(nonnullKey, kvp.Key.Target);
            });
            if (changed)
                RemoveUnAliveBuckets(bucket); //Remove void references

            // A live key is not enough: with weak values the value's target must still be alive
            // too, otherwise the lookup fails while the key stays in the bucket.
            if (found.Key != null && found.Value != null && found.Key.IsAlive)
            {
                if (weakValues && ((WeakReference)found.Value).IsAlive)
                {
                    value = (V)((WeakReference)found.Value).Target;
                    return true;
                }
                if (!weakValues)
                {
                    value = (V)found.Value;
                    return true;
                }
                value = default(V);
                return false;
            }
            value = default(V);
            return false;
        }

        /// <summary>
        /// Direct indexer
        /// </summary>
        /// <param name="key">the key index</param>
        /// <returns>The value or null or value type default value of key is not found.</returns>
        public V this[K key]
        {
            // Returns default(V) for a missing key or a collected value instead of throwing
            // KeyNotFoundException.
            get
            {
                V v;
                TryGetValue(key, out v);
                return v;
            }
            set
            {
                // Goes through Add, so assigning null removes the key and assigning again replaces
                // the value.
                Add(key, value);
            }
        }

        /// <summary>
        /// Clears the dictionary
        /// </summary>
        public void Clear()
        {
            dictionary.Clear();
        }

        /// <summary>
        /// Returns if this dictionary is readonly.
        /// </summary>
        public Boolean IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Returns an enumerator on the items of this dictionary.
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Delegates to the generic enumerator.
            return GetEnumerator();
        }

    }
}
