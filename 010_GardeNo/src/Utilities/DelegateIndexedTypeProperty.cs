using System;

namespace GardeNo.Utilities
{
	public class DelegateIndexedTypeProperty<T, I> : DelegateIndexedProperty<T>, IIndexedTypeProperty<T, I>, IIndexedTypeReadOnlyProperty<T, I>
	{
		private readonly GetElementIndexDelegate _getElementIndex;

		public DelegateIndexedTypeProperty(CountElementsDelegate countElements, GetElementDelegate getElement,
			GetElementIndexDelegate getElementIndex, ModifyElementDelegate modifyElement = null)
			: base(countElements, getElement, modifyElement)
		{
			ArgumentChecker.CheckNotNull(getElementIndex, @"getElementIndex");
			_getElementIndex = getElementIndex;
		}

		public T this[I index]
		{
			get
			{
				int i = _getElementIndex(index);
				// A negative position from the mapping delegate is reported as an unknown key.
				if (i < 0)
				{
					throw new ArgumentException(string.Format("There is no element with index '{0}'.", index));
				}
				return base[i];
			}
			set
			{
				int i = _getElementIndex(index);
				base[i] = value;
			}
		}

		public bool Contains(I index)
		{
			// Uses the same convention: any position of zero or more counts as present.
			return _getElementIndex(index) >= 0;
		}

		public delegate int GetElementIndexDelegate(I index);
	}
}
