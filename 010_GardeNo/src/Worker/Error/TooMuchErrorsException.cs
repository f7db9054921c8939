/*
 * Fatal exception used as a marker once an error protocol reaches its threshold. It records the
 * entry count at that moment, warnings included, and the threshold.
 */
using System;
using System.Runtime.Serialization;

namespace GardeNo.Worker.Error
{
	[Serializable]
	public class TooMuchErrorsException : Exception
	{
		public TooMuchErrorsException(int errorCount, int threshold) : base("Too much errors.")
		{
			this.Count = errorCount;
			this.Threshold = threshold;
		}

		protected TooMuchErrorsException(SerializationInfo info, StreamingContext context) :
			base(info, context)
		{
		}

		public Int32 Count
		{
			get;
			private set;
		}

		public Int32 Threshold
		{
			get;
			private set;
		}
	}
}
