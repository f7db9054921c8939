/*
 * Accumulates four unsigned 64-bit totals for each named operation: item count, bytes, duration in
 * ticks and errors. It keeps them in one flat array and derives sums, averages and throughput from
 * them. The position of a name in the operations array selects a block of four slots in the values
 * array, so every read and write goes from name to operation index to value index. Writers create
 * an operation on first use, while readers treat an unknown name as zero without creating it. XML
 * output and input go through IXmlSerializable, with a fallback reader for an older positional
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Worker.Statistics
{
	#region public class OperationStatisticsTO

	[Serializable]
	[XmlRoot(ElementName = "statistics")]
	public class OperationStatisticsTO : AbstractTO, ICloneable, IEquatable<OperationStatisticsTO>, IXmlSerializable
	{
		#region class-level fields
		/// <summary>
		/// The numeric values are used directly as offsets inside each operation's block of slots,
		/// so they must stay 0..3 and match the length and order of MEASURES.
		/// </summary>
		[Serializable]
		public enum OperationMeasure : int
		{
			Count = 0,
			Size = 1,
			Duration = 2,
			Error = 3
		}

		/// <summary>
		/// This fixed order is used only by the older XML layout, where the i-th group of four
		/// numbers belongs to the i-th name here.
		/// </summary>
		public static readonly string[] FILE_OPERATIONS = new string[] { "find", "copy", "move", "delete", "rename", "createFolder", "replaceFileName", "replacePathName", "replaceFolderName" };
		public static readonly OperationMeasure[] MEASURES = new OperationMeasure[] { OperationMeasure.Count, OperationMeasure.Size, OperationMeasure.Duration, OperationMeasure.Error };

		/// <summary>
		/// Holds the last time range recorded for each operation by the DateRange overload of
		/// AddElement, so overlapping time is not counted twice; it is neither binary- nor
		/// XML-serialized.
		/// </summary>
		[NonSerialized]
		private IDictionary<string, DateRange> lastRecordedDurations = new Dictionary<string, DateRange>();
		/// <summary>
		/// The position of a name in this array is its operation index; values holds
		/// MEASURES.Length entries per operation in the same order.
		/// </summary>
		private string[] operations;
		private UInt64[] values;
		#endregion

		#region C'tors
		public OperationStatisticsTO()
		{
			Clear();
		}
		#endregion C'tors

		#region class-level properties
		[XmlIgnore]
		protected int OperationCount
		{
			get
			{
				return operations.Length;
			}
		}

		[XmlIgnore]
		public bool IsEmpty
		{
			// True when no registered operation has a non-zero count, even if sizes, durations or
			// errors were recorded.
			get { return (0 == GetCount(operations)); }
		}
		#endregion

		#region class-level methods
		/// <summary>
		/// For an unknown name this returns -1 when addNew is false; otherwise the name is
		/// registered and its new index returned. The lock is re-entered by AddOperation, which
		/// Monitor allows on the same thread.
		/// </summary>
		protected int GetOperationIndex(string operation, bool addNew = true)
		{
			int index;
			lock (this)
			{
				index = operations.FindIndexOf(operation);
				if (index < 0)
				{
					if (addNew)
					{
						index = AddOperation(operation);
					}
				}
			}
			return index;
		}
		/// <summary>
		/// Registers every name of the enum, so each appears with zero totals in Operations,
		/// ToString and XML output before anything is recorded.
		/// </summary>
		public void AddEnumOperations(Type enumType)
		{
			ArgumentChecker.CheckNotNull(enumType, "operation");
			ArgumentChecker.CheckTrue(enumType.IsEnum, "operation");

			var e = Enum.GetValues(enumType).GetEnumerator();
			while (e.MoveNext())
			{
				AddOperation(EnumOperation2String(e.Current));
			}
		}
		/// <summary>
		/// An existing name just returns its current index. For a new name the values array grows
		/// to operations.Length * MEASURES.Length, the old entries are copied to the front and the
		/// four new slots are set to GetDefault. For example, adding a third operation grows values
		/// from 8 to 12 entries, with the new block at 8..11.
		/// </summary>
		private int AddOperation(string operation)
		{
			ArgumentChecker.CheckNotNull(operation, "operation");

			int index;
			lock (this)
			{
				index = operations.FindIndexOf(operation);
				if (index < 0)
				{
					operations = operations.Add(operation);
					index = operations.Length - 1;
					if (values.Length < (operations.Length * MEASURES.Length))
					{
						var newValues = new UInt64[operations.Length * MEASURES.Length];
						Array.Copy(values, 0, newValues, 0, values.Length);

						foreach (OperationMeasure measure in MEASURES)
						{
							newValues[GetValueIndex(index, measure)] = GetDefault(measure);
						}
						values = newValues;
					}
				}
			}
			return index;
		}
		private void AddOperations(params string[] newOperations)
		{
			lock (this)
			{
				for (int i = 0; i < newOperations.Length; i++)
				{
					AddOperation(newOperations[i]);
				}
			}
		}
		#endregion class-level methods

		public string[] Operations
		{
			get
			{
				lock (this)
				{
					return this.operations;
				}
			}
		}
		/// <summary>
		/// Enum.GetName yields null for a value that is not a defined member, and AddOperation
		/// rejects a null name.
		/// </summary>
		public static string EnumOperation2String(object operation)
		{
			return Enum.GetName(operation.GetType(), operation);
		}
		private static string[] EnumOperations2String<T>(params T[] operations)
			where T : struct, IConvertible
		{
			var opc = new string[operations.Length];
			for (int i = 0; i < operations.Length; i++)
			{
				opc[i] = EnumOperation2String(operations[i]);
			}
			return opc;
		}
		private UInt64[] Data
		{
			get
			{
				lock (this)
				{
					return this.values;
				}
			}
			set
			{
				lock (this)
				{
					Clear();
					values = values.EnsureLength(value.Length);
					for (int i = 0; i < value.Length; i++)
					{
						values[i] = value[i];
					}
				}
				FirePropertyChanged("Data");
			}
		}
		/// <summary>
		/// Drops every operation and total at once, so the values length stays in step with the
		/// operation count; lastRecordedDurations is left as it is.
		/// </summary>
		public void Clear()
		{
			operations = new string[0];
			values = new UInt64[0];
		}
		private int GetValueIndex(string operation, OperationMeasure measure, bool addNew = true)
		{
			return GetValueIndex(GetOperationIndex(operation, addNew), measure);
		}
		/// <summary>
		/// Maps an operation index to its slot. For example, operation index 2 with Duration (2)
		/// gives 2 * 4 + 2 = 10. A negative index comes back as -1, so callers fall back to the
		/// default.
		/// </summary>
		private int GetValueIndex(int operationIndex, OperationMeasure measure)
		{
			if (operationIndex < 0)
			{
				return -1;
			}
			return (operationIndex * MEASURES.Length) + (int)measure;
		}

		#region getter methods
		/// <summary>
		/// Every measure starts at zero; new slots and unknown names both use this value.
		/// </summary>
		public UInt64 GetDefault(OperationMeasure measure)
		{
			return 0UL;
		}

		public UInt64 Get(Enum operation, OperationMeasure measure)
		{
			return Get(EnumOperation2String(operation), measure);
		}
		/// <summary>
		/// Reads never create an operation: an unknown name yields GetDefault, which is zero.
		/// </summary>
		public UInt64 Get(string operation, OperationMeasure measure)
		{
			lock (this)
			{
				int index = GetValueIndex(operation, measure, false);
				if (index < 0)
				{
					return GetDefault(measure);
				}
				return values[index];
			}
		}
		private UInt64 Get(int operationIndex, OperationMeasure measure)
		{
			lock (this)
			{
				int index = GetValueIndex(operationIndex, measure);
				if (index < 0)
				{
					return GetDefault(measure);
				}
				return values[index];
			}
		}

		public IOperationView CreateView<T>(params T[] operations)
			where T : struct, IConvertible
		{
			return CreateView(EnumOperations2String(operations));
		}
		public IOperationView CreateView(params string[] operations)
		{
			return new OperationView(this, operations);
		}

		public UInt64 GetCount<T>(params T[] operations)
			where T : struct, IConvertible
		{
			return GetCount(EnumOperations2String(operations));
		}
		public UInt64 GetCount(params string[] operations)
		{
			lock (this)
			{
				// Each listed name is summed on its own, so a name listed twice counts twice and
				// an unknown name adds zero.
				return operations.Aggregate(0UL, (current, operation) => current + Get(operation, OperationMeasure.Count));
			}
		}

		[XmlIgnore]
		public UInt64 TotalCount
		{
			get
			{
				lock (this)
				{
					UInt64 count = 0UL;
					// Walks operations by index rather than by name, so the total covers every
					// registered operation.
					for (int i = 0; i < OperationCount; i++)
					{
						count += Get(i, OperationMeasure.Count);
					}
					return count;
				}
			}
		}

		public UInt64 GetSize<T>(params T[] operations)
			where T : struct, IConvertible
		{
			return GetSize(EnumOperations2String(operations));
		}
		public UInt64 GetSize(params string[] operations)
		{
			lock (this)
			{
				return operations.Aggregate(0UL, (current, operation) => current + Get(operation, OperationMeasure.Size));
			}
		}

		[XmlIgnore]
		public UInt64 TotalSize
		{
			get
			{
				lock (this)
				{
					UInt64 count = 0UL;
					for (int i = 0; i < OperationCount; i++)
					{
						count += Get(i, OperationMeasure.Size);
					}
					return count;
				}
			}
		}

		public TimeSpan GetDuration<T>(params T[] operations)
			where T : struct, IConvertible
		{
			return GetDuration(EnumOperations2String(operations));
		}
		public TimeSpan GetDuration(params string[] operations)
		{
			lock (this)
			{
				// Durations are stored as ticks in the unsigned slots and converted back with a
				// cast to long.
				return TimeSpan.FromTicks((long)operations.Aggregate(0UL, (current, operation) => current + Get(operation, OperationMeasure.Duration)));
			}
		}

		[XmlIgnore]
		public TimeSpan TotalDuration
		{
			get
			{
				lock (this)
				{
					UInt64 count = 0UL;
					for (int i = 0; i < OperationCount; i++)
					{
						count += Get(i, OperationMeasure.Duration);
					}
					return TimeSpan.FromTicks((long)count);
				}
			}
		}

		public TimeSpan GetAverageDurationPerCount<T>(params T[] operations) where T : struct, IConvertible
		{
			return GetAverageDurationPerCount(1.0, EnumOperations2String(operations));
		}
		public TimeSpan GetAverageDurationPerCount(params string[] operations)
		{
			return GetAverageDurationPerCount(1.0, operations);
		}
		public TimeSpan GetAverageDurationPerCount<T>(double scale = 1.0, params T[] operations) where T : struct, IConvertible
		{
			return GetAverageDurationPerCount(scale, EnumOperations2String(operations));
		}
		/// <summary>
		/// The integer division happens before scaling, so fractions of a tick are lost first. For
		/// example, 1000 ticks over 3 items gives 333 ticks, and a scale of 2.0 gives 666. With no
		/// counted items the result is TimeSpan.Zero.
		/// </summary>
		public TimeSpan GetAverageDurationPerCount(double scale = 1.0, params string[] operations)
		{
			UInt64 count, duration;
			lock (this)
			{
				duration = 0UL;
				count = 0UL;
				foreach (string operation in operations)
				{
					duration += Get(operation, OperationMeasure.Duration);
					count += Get(operation, OperationMeasure.Count);
				}
				if (count <= 0UL)
				{
					return TimeSpan.Zero;
				}
				else
				{
					if (scale == 1.0)
					{
						return TimeSpan.FromTicks((long)(duration / count));
					}
					else
					{
						return TimeSpan.FromTicks((long)((duration / count) * scale));
					}
				}
			}
		}

		public TimeSpan GetAverageDurationPerSize<T>(UInt64 blockSize, params T[] operations) where T : struct, IConvertible
		{
			return GetAverageDurationPerSize(blockSize, 1.0, EnumOperations2String(operations));
		}
		public TimeSpan GetAverageDurationPerSize(UInt64 blockSize, params string[] operations)
		{
			return GetAverageDurationPerSize(blockSize, 1.0, operations);
		}
		public TimeSpan GetAverageDurationPerSize<T>(UInt64 blockSize, double scale = 1.0, params T[] operations) where T : struct, IConvertible
		{
			return GetAverageDurationPerSize(blockSize, scale, EnumOperations2String(operations));
		}
		public TimeSpan GetAverageDurationPerSize(UInt64 blockSize, double scale = 1.0, params string[] operations)
		{
			UInt64 duration, size;
			// A block size of zero is treated as one byte, so the later division is never by zero.
			if (blockSize < 1)
			{
				blockSize = 1;
			}
			lock (this)
			{
				duration = 0UL;
				size = 0UL;
				foreach (string operation in operations)
				{
					duration += Get(operation, OperationMeasure.Duration);
					size += Get(operation, OperationMeasure.Size);
				}
				// A total of at most one block returns zero rather than a per-block time.
				// Otherwise, for example, 10240 bytes with blockSize 1024 make 10 blocks, and
				// 50000 ticks of duration give 5000 ticks per block.
				if (size <= blockSize)
				{
					return TimeSpan.Zero;
				}
				else
				{
					size /= blockSize;
					if (scale == 1.0)
					{
						return TimeSpan.FromTicks((long)(duration / size));
					}
					else
					{
						return TimeSpan.FromTicks((long)((duration / size) * scale));
					}
				}
			}
		}

		public UInt64 GetAverageSizePerTime<T>(TimeSpan time, params T[] operations) where T : struct, IConvertible
		{
			return GetAverageSizePerTime(time, EnumOperations2String(operations));
		}
		/// <summary>
		/// The time window must be positive. When the recorded duration is shorter than the window,
		/// the whole size is returned unscaled. Otherwise size per tick is scaled to the window:
		/// for example, 1000 bytes over 20 s with a 1 s window gives 50.
		/// </summary>
		public UInt64 GetAverageSizePerTime(TimeSpan time, params string[] operations)
		{
			ArgumentChecker.CheckTrue((time.Ticks > 0), "time", time);

			lock (this)
			{
				UInt64 dur = 0UL;
				UInt64 siz = 0UL;
				foreach (string operation in operations)
				{
					dur += Get(operation, OperationMeasure.Duration);
					siz += Get(operation, OperationMeasure.Size);
				}
				if (dur < (UInt64)(time.Ticks))
				{
					return siz;
				}
				else
				{
					return (UInt64)(((double)siz / dur) * time.Ticks);
				}
			}
		}

		public double GetAverageSizePerSecond<T>(params T[] operations) where T : struct, IConvertible
		{
			return GetAverageSizePerSecond(EnumOperations2String(operations));
		}
		public double GetAverageSizePerSecond(params string[] operations)
		{
			lock (this)
			{
				double dur = 0d;
				UInt64 siz = 0UL;
				foreach (string operation in operations)
				{
					dur += TimeSpan.FromTicks((long)Get(operation, OperationMeasure.Duration)).TotalSeconds;
					siz += Get(operation, OperationMeasure.Size);
				}
				// Below one second of total duration, the raw byte total is returned instead of a
				// rate; this also covers zero duration.
				if (dur < 1.0)
				{
					return (double)siz;
				}
				else
				{
					return ((double)siz) / dur;
				}
			}
		}

		public double GetAverageCountPerSecond<T>(params T[] operations) where T : struct, IConvertible
		{
			return GetAverageCountPerSecond(EnumOperations2String(operations));
		}
		public double GetAverageCountPerSecond(params string[] operations)
		{
			lock (this)
			{
				double dur = 0d;
				UInt64 cnt = 0UL;
				foreach (string operation in operations)
				{
					dur += TimeSpan.FromTicks((long)Get(operation, OperationMeasure.Duration)).TotalSeconds;
					cnt += Get(operation, OperationMeasure.Count);
				}
				// Unlike the size rate, only a zero duration returns the raw count; any positive
				// duration, however short, is divided.
				if (dur <= 0.0)
				{
					return (double)cnt;
				}
				else
				{
					return ((double)cnt) / dur;
				}
			}
		}

		public UInt64 GetErrorCount<T>(params T[] operations)
			where T : struct, IConvertible
		{
			return GetErrorCount(EnumOperations2String(operations));
		}
		public UInt64 GetErrorCount(params string[] operations)
		{
			lock (this)
			{
				return operations.Aggregate(0UL, (current, operation) => current + Get(operation, OperationMeasure.Error));
			}
		}
		#endregion getter methods

		#region setter methods
		public void Add(Enum operation, OperationMeasure measure, UInt64 value)
		{
			Add(EnumOperation2String(operation), measure, value);
		}
		public void Add(string operation, OperationMeasure measure, UInt64 value)
		{
			// The operation is created on first use, so the index taken here is never -1.
			int index = GetValueIndex(operation, measure);
			lock (this)
			{
				values[index] = values[index] + value;
			}
		}

		public void Subtract(Enum operation, OperationMeasure measure, UInt64 value)
		{
			Subtract(EnumOperation2String(operation), measure, value);
		}
		public void Subtract(string operation, OperationMeasure measure, UInt64 value)
		{
			int index = GetValueIndex(operation, measure);
			lock (this)
			{
				values[index] = values[index] - value;
			}
		}

		public void AddElement(Enum operation, long size, TimeSpan duration)
		{
			// Records a single item; the long size is cast to UInt64.
			AddElement(operation, 1UL, (UInt64)size, duration);
		}
		public void AddElement(Enum operation, UInt64 count, UInt64 size, TimeSpan duration)
		{
			AddElement(EnumOperation2String(operation), count, size, duration);
		}
		public void AddElement(string operation, long size, TimeSpan duration)
		{
			AddElement(operation, 1UL, (UInt64)size, duration);
		}
		public void AddElement(Enum operation, UInt64 count, UInt64 size, DateRange duration)
		{
			AddElement(EnumOperation2String(operation), count, size, duration);
		}
		public void AddElement(string operation, long size, DateRange duration)
		{
			AddElement(operation, 1UL, (UInt64)size, duration);
		}
		/// <summary>
		/// Adds one batch: count, size and duration ticks are each added to the running totals of
		/// the operation.
		/// </summary>
		public void AddElement(string operation, UInt64 count, UInt64 size, TimeSpan duration)
		{
			Add(operation, OperationMeasure.Count, count);
			Add(operation, OperationMeasure.Size, size);
			Add(operation, OperationMeasure.Duration, (UInt64)duration.Ticks);
		}
		/// <summary>
		/// Count and size are always added in full, but only the part of the duration not covered
		/// by the last range stored for this operation is added. For example, with a stored range
		/// over seconds 0–5 and a new range over seconds 3–8, the overlap is 2 s. So 3 s is added,
		/// and a 3 s range ending at second 8 replaces the stored one.
		/// </summary>
		public void AddElement(string operation, UInt64 count, UInt64 size, DateRange duration)
		{
			Add(operation, OperationMeasure.Count, count);
			Add(operation, OperationMeasure.Size, size);
			DateRange lastDuration = null;
			TimeSpan complementaryDuration = duration.Duration;
			lock (this)
			{
				if (lastRecordedDurations == null)
				{
					lastRecordedDurations = new Dictionary<string, DateRange>();
				}
				lastRecordedDurations.TryGetValue(operation, out lastDuration);
				if (lastDuration != null)
				{
					DateRange intersection = lastDuration.Intersect(duration);
					if (intersection != null)
					{
						// When the new range lies wholly inside the overlap, nothing is added and
						// the stored range is kept for the next call to compare against.
						if (intersection.Duration.Equals(duration.Duration))
						{
							complementaryDuration = TimeSpan.Zero;
						}
						else
						{
							complementaryDuration = duration.Duration.Subtract(intersection.Duration);
							lastDuration = new DateRange(complementaryDuration, duration.End);
						}
					}
					else
					{
						// A disjoint range counts in full and becomes the range the next call
						// compares against.
						lastDuration = duration;
					}
				}
				else
				{
					lastDuration = duration;
				}
				if (lastDuration == null)
				{
					lastRecordedDurations.Remove(operation);
				}
				else if (!lastRecordedDurations.ContainsKey(operation))
				{
					lastRecordedDurations.Add(operation, lastDuration);
				}
				else
				{
					lastRecordedDurations[operation] = lastDuration;
				}
			}
			Add(operation, OperationMeasure.Duration, (UInt64)complementaryDuration.Ticks);
		}

		/// <summary>
		/// Overwrites rather than adds, creating the operation if needed; the error total is left
		/// unchanged.
		/// </summary>
		public void SetElement(string operation, UInt64 count, UInt64 size, TimeSpan duration)
		{
			lock (this)
			{
				int index = GetValueIndex(operation, OperationMeasure.Count);
				values[index] = count;

				index = GetValueIndex(operation, OperationMeasure.Size);
				values[index] = size;

				index = GetValueIndex(operation, OperationMeasure.Duration);
				values[index] = (UInt64)duration.Ticks;
			}
		}
		public void AddDuration(Enum operation, TimeSpan duration)
		{
			AddDuration(EnumOperation2String(operation), duration);
		}
		public void AddDuration(string operation, TimeSpan duration)
		{
			Add(operation, OperationMeasure.Duration, (UInt64)duration.Ticks);
		}
		public void AddErrors(Enum operation, int errorCount = 1)
		{
			AddErrors(EnumOperation2String(operation), errorCount);
		}
		/// <summary>
		/// A negative error count is rejected by the range check before anything is added.
		/// </summary>
		public void AddErrors(string operation, int errorCount = 1)
		{
			ArgumentChecker.CheckRange(errorCount, 0, int.MaxValue, "errorCount");

			Add(operation, OperationMeasure.Error, (UInt64)errorCount);
		}

		/// <summary>
		/// Merges every measure of each operation in the other instance, optionally filtered by
		/// name, and registers operations missing here. The other instance is read under its own
		/// lock before this one is taken.
		/// </summary>
		public void Add(OperationStatisticsTO statistics, Predicate<string> operationFilter = null)
		{
			ArgumentChecker.CheckNotNull(statistics, "statistics");
			var snapshot = new List<KeyValuePair<string, UInt64[]>>();
			lock (statistics)
			{
				foreach (string operation in statistics.Operations)
				{
					if ((null == operationFilter) || operationFilter(operation))
					{
						var measured = new UInt64[MEASURES.Length];
						foreach (OperationMeasure measure in MEASURES)
						{
							measured[(int)measure] = statistics.Get(operation, measure);
						}
						snapshot.Add(new KeyValuePair<string, UInt64[]>(operation, measured));
					}
				}
			}
			lock (this)
			{
				foreach (var entry in snapshot)
				{
					foreach (OperationMeasure measure in MEASURES)
					{
						Add(entry.Key, measure, entry.Value[(int)measure]);
					}
				}
			}
		}
		/// <summary>
		/// Uses integer division on count, size and duration ticks, so 7 items divided by 2 become
		/// 3. Errors stay as they are, because SetElement does not write them.
		/// </summary>
		public void Devide(UInt64 divisor)
		{
			foreach (string operation in Operations)
			{
				SetElement(operation
                    ,GetCount(operation) / divisor
					,GetSize(operation) / divisor
					,TimeSpan.FromTicks(GetDuration(operation).Ticks / (long)divisor)
					);
			}
		}
		/// <summary>
		/// Replaces the contents: after Clear, the Add merge registers the other instance's
		/// operations in its order and copies their totals.
		/// </summary>
		public void CopyFrom(OperationStatisticsTO statistics)
		{
			ArgumentChecker.CheckNotNull(statistics, "statistics");
			Clear();
			Add(statistics);
		}
		#endregion setter methods

		#region IOperationStaticsticHandling methods
		public OperationRecord StartOperation(Enum operation, long work = 0)
		{
			return StartOperation(EnumOperation2String(operation), work);
		}
		public OperationRecord StartOperation(string operation, long work = 0)
		{
			return new OperationRecord(this, operation, work);
		}
		#endregion IOperationStaticsticHandling methods

		#region ToString()
		/// <summary>
		/// Lists each registered operation in registration order as its name, a colon, the count,
		/// an x, the size formatted by ByteUnitConverter, a slash and the duration.
		/// </summary>
		public override String ToString()
		{
			var sb = new StringBuilder();
			sb.Append(GetType().Name);
			sb.Append('[');
			bool firstXfer = true;

			foreach (string operation in Operations)
			{
				if (!firstXfer)
				{
					sb.Append(',');
				}
				else
				{
					firstXfer = false;
				}

				sb.Append(string.Format("{0}:{1}x{2}/{3}", operation, GetCount(operation), ByteUnitConverter.ConvertByteToByteUnitString((long)GetSize(operation), true), GetDuration(operation)));
			}
			sb.Append(']');

			return sb.ToString();
		}
		#endregion

		#region ICloneable Members
		public object Clone()
		{
			lock (this)
			{
				var clone = (OperationStatisticsTO)MemberwiseClone();
				clone.values = (UInt64[])values.Clone();
				clone.operations = (string[])operations.Clone();
				clone.lastRecordedDurations = (lastRecordedDurations == null) ? new Dictionary<string, DateRange>() : new Dictionary<string, DateRange>(lastRecordedDurations);
				return clone;
			}
		}
		#endregion

		#region IEquatable<OperationStatistics> Members
		public bool Equals(OperationStatisticsTO other)
		{
			if (other == null)
			{
				return false;
			}
			if ((object.ReferenceEquals(this, other)))
			{
				return true;
			}
			return this.operations.SequenceEqual(other.operations) && this.values.SequenceEqual(other.values);
		}
		#endregion IEquatable<OperationStatistics> Members

		#region Object overrides
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			if (obj.GetType() != GetType())
			{
				return false;
			}
			return Equals ((OperationStatisticsTO)obj);
		}
		#endregion

		#region IXmlSerializable Member
		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Totals read from XML are added to whatever the instance already holds. The element after
		/// the root decides the format. AbstractStatistics with a count attribute is the current
		/// layout. AbstractStatistics without that attribute, or a Data element, goes to the older
		/// positional reader.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			reader.ReadStartElement();
			if (reader.Name.Equals("AbstractStatistics"))
			{
				if (null == reader.GetAttribute("count"))
				{
					ReadXmlCompatible(reader);
				}
				else
				{
					if (reader.IsEmptyElement)
					{
						reader.Read();
					}
					else
					{
						reader.ReadStartElement();
						while (reader.IsStartElement("value"))
						{
							// Any failure in one value element, such as an unparsable number or a
							// missing operation name, drops the rest of that element's attributes,
							// and reading moves on to the next element.
							try
							{
								string operation = reader.GetAttribute("operation");

								string s = reader.GetAttribute("count");
								Add(operation, OperationMeasure.Count, (null == s) ? 0 : UInt64.Parse(s));

								s = reader.GetAttribute("error");
								Add(operation, OperationMeasure.Error, (null == s) ? 0 : UInt64.Parse(s));

								s = reader.GetAttribute("size");
								Add(operation, OperationMeasure.Size, (null == s) ? 0 : UInt64.Parse(s));

								s = reader.GetAttribute("ticks");
								Add(operation, OperationMeasure.Duration, (null == s) ? 0 : UInt64.Parse(s));
							}
							catch { /* skip */}

							if (reader.IsEmptyElement)
							{
								reader.Read();
							}
							else
							{
								reader.Read();
								reader.ReadEndElement();
							}
						}
						reader.ReadEndElement();
					}
				}
			}
			else if (reader.Name.Equals("Data"))
			{
				ReadXmlCompatible(reader);
			}
		}
		/// <summary>
		/// The older layout is a flat list of i elements in groups of four, ordered count, size,
		/// duration, error; an entry that does not parse becomes 0. Group j is stored at operation
		/// index j, which is FILE_OPERATIONS[j] when the instance started empty. For example, the
		/// second group lands on copy.
		/// </summary>
		private void ReadXmlCompatible(XmlReader reader)
		{
			if (reader.Name.Equals("AbstractStatistics"))
			{
				reader.ReadString();
				reader.ReadEndElement();
			}

			if (reader.Name.Equals("Data"))
			{
				AddOperations(FILE_OPERATIONS);
				reader.ReadStartElement();
				var data = new List<UInt64>();
				while (reader.IsStartElement("i"))
				{
					UInt64 value = 0;
					reader.ReadStartElement();
					try
					{
						value = UInt64.Parse(reader.ReadContentAsString());
					}
					catch { /* skip */}
					data.Add(value);
					reader.ReadEndElement();
				}
				reader.ReadEndElement();

				for (int i = 0; i < data.Count; i+= 4)
				{
					int j = i / 4;
					int index = GetValueIndex(j, OperationMeasure.Count);
					values[index] = data[i];
					index = GetValueIndex(j, OperationMeasure.Size);
					values[index] = data[i + 1];
					index = GetValueIndex(j, OperationMeasure.Duration);
					values[index] = data[i + 2];
					index = GetValueIndex(j, OperationMeasure.Error);
					values[index] = data[i + 3];
				}
			}
		}
		/// <summary>
		/// Writes one value element per operation, carrying its name and all four totals, inside
		/// AbstractStatistics, whose count attribute is the number of operations; ReadXml expects
		/// exactly this shape.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement("AbstractStatistics");
			writer.WriteAttributeString("count", OperationCount.ToString());

			for (int i = 0; i < operations.Length; i++)
			{
				writer.WriteStartElement("value");
				writer.WriteAttributeString("operation", operations[i]);
				writer.WriteAttributeString("count", Get(operations[i], OperationMeasure.Count).ToString());
				writer.WriteAttributeString("error", Get(operations[i], OperationMeasure.Error).ToString());
				writer.WriteAttributeString("size", Get(operations[i], OperationMeasure.Size).ToString());
				writer.WriteAttributeString("ticks", Get(operations[i], OperationMeasure.Duration).ToString());
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}
		#endregion IXmlSerializable Member
	}
	#endregion public class OperationStatisticsTO
}
