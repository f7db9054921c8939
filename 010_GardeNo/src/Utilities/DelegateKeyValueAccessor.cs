/*
 * Answers key lookups by calling one supplied delegate. A key counts as present exactly when the
 * delegate returns a non-null value.
 */
namespace GardeNo.Utilities
{
	public class DelegateKeyValueAccessor : IKeyValueAccessor
	{
		private readonly GetValueDelegate _getValueMethod;

		public DelegateKeyValueAccessor(GetValueDelegate getValueMethod)
		{
			ArgumentChecker.CheckNotNull(getValueMethod, @"getValueMethod");

			_getValueMethod = getValueMethod;
		}

		public bool ContainsKey(string key)
		{
			// A key whose stored value is null therefore reads as absent.
			return GetValue(key) != null;
		}

		public object GetValue(string key)
		{
			if (_getValueMethod != null)
			{
				return _getValueMethod(key);
			}
			
			return null;
		}

		public delegate object GetValueDelegate(string key);
	}
}
