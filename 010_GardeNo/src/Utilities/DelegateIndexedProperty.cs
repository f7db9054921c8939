/*
 * Adapts three caller-supplied delegates to the count, read and write hooks of the abstract
 * indexed property, so a list-like view can sit over any storage. Counting and reading are
 * required, and writing is optional.
 */
namespace GardeNo.Utilities
{
	public class DelegateIndexedProperty<T> : AbstractIndexedProperty<T>
	{
		/// <summary>
		/// This is null when no modify delegate was given, which makes writes no-ops.
		/// </summary>
		private readonly ModifyElementDelegate _modifyElement;
		private readonly GetElementDelegate _getElement;
		private readonly CountElementsDelegate _countElements;

		public DelegateIndexedProperty(CountElementsDelegate countElements, GetElementDelegate getElement,
			ModifyElementDelegate modifyElement = null)
		{
			ArgumentChecker.CheckNotNull(countElements, @"countElements");
			ArgumentChecker.CheckNotNull(getElement, @"getElement");

			_countElements = countElements;
			_getElement = getElement;
			_modifyElement = modifyElement;
		}

		protected override void ModifyElement(int index, T newValue)
		{
			// Without a modify delegate, writes are silently dropped rather than rejected.
			if (_modifyElement != null)
			{
				_modifyElement(index, newValue);
			}
		}

		protected override T GetElement(int index)
		{
			return _getElement(index);
		}

		protected override int CountElements()
		{
			// The count is asked for fresh on each call, so it follows changes in the underlying
			// storage.
			return _countElements();
		}

		public delegate int CountElementsDelegate();

		public delegate T GetElementDelegate(int index);

		public delegate void ModifyElementDelegate(int index, T newValue);
	}
}
