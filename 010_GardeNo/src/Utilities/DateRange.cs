/*
 * Stores a time range as a start plus a non-negative duration and computes the overlap of two
 * ranges. Every constructor ends in the first one, which normalizes a reversed duration.
 */
using System;

namespace GardeNo.Utilities
{
	public class DateRange 
	{
		private readonly DateTime _start;
		private readonly TimeSpan _duration;

		public DateRange(DateTime start, TimeSpan duration)
		{
			ArgumentChecker.CheckNotNull(start, @"start");
			ArgumentChecker.CheckNotNull(duration, @"duration");
			// A negative duration moves the start back: a start of 10:00 with -2h becomes a start
			// of 08:00 with a duration of 2h.
			if (duration.Ticks < 0)
			{
				_start = start.Add(duration);
				_duration = duration.Negate();
			}
			else
			{
				_start = start;
				_duration = duration;
			}
		}

		/// <summary>
		/// The duration handed on is negative when end is earlier than start; the first constructor normalizes it.
		/// </summary>
		public DateRange(DateTime start, DateTime end) : this(ArgumentChecker.CheckNotNull(start, @"start"),
			ArgumentChecker.CheckNotNull(end, @"end").Subtract(start))
		{
		}

		public DateRange(TimeSpan duration, DateTime end) : this(
			ArgumentChecker.CheckNotNull(end, @"end").Subtract(ArgumentChecker.CheckNotNull(duration, @"duration")),
			duration)
		{
		}

		public DateTime Start
		{
			get { return _start; }
		}

		public DateTime End
		{
			get { return _start.Add(_duration); }
		}

		public TimeSpan Duration
		{
			get { return _duration; }
		}

		public DateRange Intersect(DateRange range)
		{
			if (range == null)
			{
				return null;
			}

			// The overlap runs from the later of the two starts to the earlier of the two ends.
			DateTime newStart = Start < range.Start ? range._start : Start;
			DateTime newEnd = End < range.End ? End : range.End;

			// Ranges that only touch give null: 8–10 and 10–12 meet at 10, so newStart equals
			// newEnd.
			return newStart >= newEnd ? null : new DateRange(newStart, newEnd);
		}
	}
}
