/*
 * Exposes a dictionary as a read-only property indexed both by key and by position, and enumerates
 * its values. The dictionary is held by reference, so later changes to it show through.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.Utilities
{
	public class DictionaryIndexedTypeReadOnlyProperty<I, T> : IIndexedTypeReadOnlyProperty<T, I>
	{
		private readonly Dictionary<I, T> _dictionary;

		public DictionaryIndexedTypeReadOnlyProperty(Dictionary<I, T> dictionary)
		{
			ArgumentChecker.CheckNotNull(dictionary, @"dictionary");

			_dictionary = dictionary;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _dictionary.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		T IIndexedReadOnlyProperty<T>.this[int index]
		{
			get
			{
				// Copies all values into a new array on every call. Positions follow the order in
				// which Values enumerates.
				return _dictionary.Values.ToArray()[index];
			}
		}

		public int Count
		{
			get
			{
				return _dictionary.Count;
			}
		}

		T IIndexedTypeReadOnlyProperty<T, I>.this[I index]
		{
			get
			{
				// An unknown key throws KeyNotFoundException, so callers can check Contains first.
				return _dictionary[index];
			}
		}

		public bool Contains(I index)
		{
			return _dictionary.ContainsKey(index);
		}
	}
}
