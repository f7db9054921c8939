/*
 * Holds tags of any type in one object array, found by type and by position among the entries of
 * that type. GetTag and SetTag lock the instance and use FindIndex to find the slot; setting a
 * type's default value removes a match instead of storing it.
 */
using System;
using System.Collections.Generic;

using GardeNo.Utilities.Extensions;

namespace GardeNo.Utilities {
    /// <summary>
    /// Represents a generic obejct that can be tagged with other user objects.
    /// </summary>
    [Serializable]
    public class Taggable : ITaggable {

        #region fields
        private object[] values;
        #endregion fields

        #region constructors
        public Taggable() { }
        #endregion constructors

        #region private methods

        /// <summary>
        /// Counts only elements that are T, so index 1 means the second T; a zero or negative index
        /// picks the first. Null entries never match.
        /// </summary>
        private int FindIndex<T>(int index) {
            lock (this) {
                if (values == null) return -1;
                for (int i = 0; i < values.Length; i++) {
                    if (values[i] is T) {
                        if (index <= 0) return i;
                        index--;
                    }
                }
                return -1;
            }
        }
        #endregion private methods

        #region public methods
        public T GetTag<T>(int index = 0) {
            lock (this) {
                int i = FindIndex<T>(index);
                return i >= 0 ? (T)values[i] : default(T);
            }
        }
        public void SetTag<T>(T value, int index = 0) {
            lock (this) {
                int i = FindIndex<T>(index);
                T def = default(T);
                if (i < 0) {
                    // Storing a default, such as null or 0, when no match exists leaves the array
                    // unchanged.
                    if (object.Equals(value, def)) return;
                    if (values == null) {
                        values = new object[] { value };
                        return;
                    }
                    values = values.Add(value, -1);
                    return;
                }
                // Setting a default removes the matching entry, so later tags of T move down one
                // index.
                if (object.Equals(value, def)) {
                    values = values.Remove(i);
                    return;
                }
                values[i] = value;
            }
        }
        #endregion public methods
    }
}
