namespace GardeNo.Utilities
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Indexed property that works for any <see cref="IList{T}"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class IndexedProperty<T> : AbstractIndexedProperty<T>
    {
        /// <summary> 
        /// Initializes a new instance of the <see cref="IndexedProperty&lt;T&gt;"/> class. 
        /// </summary>
        /// <param name="elements">Collection of elements.</param>
        public IndexedProperty(IList<T> elements, ModifyElementCallback modifyElementCallback = null)
        {
            // The list is wrapped rather than copied, so changes show up in both directions.
            ArgumentChecker.CheckNotNull(elements, "elements");
            this.collection = elements;
            this.modifyElementCallback = modifyElementCallback;
        }

        /// <summary>
        /// Method to modify an element.
        /// </summary>
        /// <param name="index">Index of the element to modify or -1 when a new element shall be created (and before appended to the list).</param>
        /// <param name="newValue">New value of the modified / created element.</param>
        protected override void ModifyElement(int index, T newValue)
        {
            // The callback may replace the value; for a new element (-1) it receives default(T) as
            // the old value.
            if (this.modifyElementCallback != null)
            {
                newValue = this.modifyElementCallback(index, newValue, (index >= 0 ? this.collection[index] : default(T)));
            }
            // Any negative index is treated as an append.
            if (index < 0)
            {
                collection.Add(newValue);
            }
            else
            {
                collection[index] = newValue;
            }
        }

        /// <summary>
        /// Method to obtain an element.
        /// </summary>
        /// <param name="index">Index of the element to return.</param>
        /// <returns>The element located at the given index.</returns>
        protected override T GetElement(int index)
        {
            return this.collection[index];
        }

        /// <summary>
        /// Obtain the number of elements in the collection.
        /// </summary>
        /// <returns>The number of elements in the collection.</returns>
        protected override int CountElements()
        {
            return this.collection.Count;
        }

        private readonly IList<T> collection;

        private readonly ModifyElementCallback modifyElementCallback;

        /// <summary>
        /// Delegate to handle element modification.
        /// </summary>
        /// <param name="index">Index of the current element (-1 if it is a new element).</param>
        /// <param name="newValue">Current or new value.</param>
        /// <param name="oldValue">Old value or default(<typeparamref name="T"/>).</param>
        /// <returns>Value for the modified element (or new element).</returns>
        public delegate T ModifyElementCallback(Int32 index, T newValue, T oldValue);
    }
}
