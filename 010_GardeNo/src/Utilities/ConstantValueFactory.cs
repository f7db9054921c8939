/*
 * Holds one value given at construction and returns that same object from every CreateNew call.
 */
namespace GardeNo.Utilities
{
	public class ConstantValueFactory
	{
		public ConstantValueFactory(object constantValue)
		{
			ConstantValue = constantValue;
		}

		public object ConstantValue
		{
			get
			{
				return _constantValue;
			}

			private set
			{
				_constantValue = value;
			}
		}

		private object _constantValue;

		public object CreateNew()
		{
			return ConstantValue;
		}
	}
}
