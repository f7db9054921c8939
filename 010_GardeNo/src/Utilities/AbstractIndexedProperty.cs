namespace GardeNo.Utilities
{
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// A base class for indexed property types.
    /// </summary>
    /// <typeparam name="T">The type of the indexed property</typeparam>
    public abstract class AbstractIndexedProperty<T> : IIndexedProperty<T>, IIndexedReadOnlyProperty<T>
    {
        /// <summary>.
        /// Initializes a new instance of the <see cref="AbstractIndexedProperty{T}"/> type.
        /// </summary>
        protected AbstractIndexedProperty()
        {
        }

        /// <summary>
        /// Gets or sets a value at a specified index.
        /// </summary>
        /// <param name="index">The index to retrieve or set the value at</param>
        public T this[int index]
        {
            get
            {
                ArgumentChecker.CheckRange(index, 0, Count, nameof(index));
                return GetElement(index);
            }

            set
            {
                ArgumentChecker.CheckRange(index, 0, Count, nameof(index));
                ModifyElement(index, value);
            }
        }

        /// <summary>
        /// Gets the number of values in the list.
        /// </summary>
        public int Count => CountElements();

        /// <summary>
        /// Adds a new element to the array list.
        /// </summary>
        /// <param name="element">The element to add</param>
        public void Add(T element)
        {
            ModifyElement(-1, element);
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>An <see cref="IEnumerator"/> object that can be used to iterate through the collection.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(this);
        }

        /// <summary>
        /// Modifies the element at the specified index, or uses <code>-1</code> to add a new element to the list.
        /// </summary>
        /// <param name="index">The index of the element to modify</param>
        /// <param name="newValue">The new value of the element</param>
        protected abstract void ModifyElement(int index, T newValue);

        /// <summary>
        /// Gets an element from the list.
        /// </summary>
        /// <param name="index">The index to retrieve item from</param>
        /// <returns>The value at the specified index</returns>
        protected abstract T GetElement(int index);

        /// <summary>
        /// Gets the number of input elements in the array list.
        /// </summary>
        /// <returns>The value of the Count property</returns>
        protected abstract int CountElements();

        private class Enumerator : IEnumerator<T>
        {
            private readonly IIndexedProperty<T> _data;

            private int _index = -1;

            public Enumerator(IIndexedProperty<T> data)
            {
                ArgumentChecker.CheckNotNull(data, nameof(data));

                _data = data;
            }

            public void Dispose()
            {
                _index = -1;
            }

            public bool MoveNext()
            {
                _index++;
                if (_index >= _data.Count)
                {
                    _index = -1;
                    return false;
                }

                return true;
            }

            public void Reset()
            {
                _index = -1;
            }

            public T Current
            {
                get
                {
                    if (_index < 0 || _index >= _data.Count)
                    {
                        return default(T);
                    }

                    return _data[_index];
                }
            }

            object IEnumerator.Current => Current;
        }
    }
}
