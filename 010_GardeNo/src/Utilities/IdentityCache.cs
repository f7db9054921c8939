using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Utility class for caching objects.
    /// </summary>
    /// <remarks>Cached objects are identified by their IDs
    /// (i.e. their references).</remarks>
    public static class IdentityCache
    {
        /// <summary>Dictionary that contains all cached objects.</summary>
        static readonly WeakDictionary<Object, Object> cache
            = new WeakDictionary<Object, Object>(true);

        /// <summary>
        /// Gets an identical object from cache or adds passed object
        /// to cache to make it available for later uasges.
        /// </summary>
        /// <typeparam name="T">Type of object to identify</typeparam>
        /// <param name="obj">Object to get from cache</param>
        /// <returns>An equal object from cache or the object itself.</returns>
        public static T Get<T>(T obj)
        {
            // One lock around lookup and insert, so two threads passing equal objects end up with
            // the same cached instance.
            lock (cache)
            {
                object cachedObject;
                // Lookup uses the key type's equality, so an equal object that was cached earlier
                // is returned in place of the argument.
                if (cache.TryGetValue(obj, out cachedObject))
                {
                    return (T)cachedObject;
                }
                else
                {
                    // The object is stored as its own key and value; the weak dictionary lets
                    // entries go once no one else references them.
                    cache.Add(obj, obj);
                    return obj;
                }
            }
        }

        /// <summary>
        /// Cleans up all garbage collected entries of the cache
        /// by calling <see cref="WeakDictionary{TKey,TValue}.CleanUp()">CleanUp</see>
        /// on the <see cref="WeakDictionary{TKey,TValue}">WeakDictionary</see>
        /// which is used internally.
        /// </summary>
        /// <returns>Returns the amount of cache entries that were cleaned up.</returns>
        public static int CleanUp()
        {
            // The lock is needed because CleanUp changes the same dictionary that Get reads.
            lock (cache)
            {
                return cache.CleanUp();
            }
        }
    }
}
