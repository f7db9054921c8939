using System.Collections.Generic;
using System;
using GardeNo.Utilities.Extensions;
namespace GardeNo.Utilities
{
    /// <summary>Helper class for listener handling.</summary>
    public class ListenerHelper<T>
    {
        /// <summary>
        /// The array is replaced rather than changed in place, so an array handed out earlier stays
        /// a stable snapshot for iteration.
        /// </summary>
        private T[] listeners = new T[0];

        /// <summary>Get all listeners.</summary>
        public IEnumerable<T> Listeners
        {
            get
            {
                lock (this)
                {
                    // Returns the current array itself; callers iterate a snapshot that later adds
                    // do not change.
                    return listeners;
                }
            }
        }

        /// <summary>Add a listener.</summary>
        /// <param name="listener">Listener to add.</param>
        public void AddListener(T listener)
        {
            ArgumentChecker.CheckNotNull(listener, "listener");
            lock (this)
            {
                // A duplicate listener is rejected by an argument check rather than ignored.
                ArgumentChecker.CheckTrue(!listeners.Contains(listener), "Listener '{0}' already added.", listener);
                // The extension produces a new array with the listener appended at the end (-1)
                // and leaves the old one unchanged.
                listeners = listeners.Add(listener, -1);
            }
        }

        /// <summary>Remove a listener.</summary>
        /// <remarks>Type checking is only done at runtime.</remarks>
        /// <param name="listener">Listener to remove.</param>
        public void RemoveListener(T listener)
        {
            ArgumentChecker.CheckNotNull(listener, "listener");
            lock (this)
            {
                // The extension produces a new array without the listener and the field is reassigned.
                listeners = listeners.Remove(listener);
            }
        }

        /// <summary>Removes all listeners.</summary>
        public void Clear()
        {
            // Replaced under the same lock that the other members use.
            lock (this)
            {
                listeners = new T[0];
            }
        }
    }
}
