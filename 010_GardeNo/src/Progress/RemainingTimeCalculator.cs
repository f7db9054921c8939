/*
 * Estimates how long a task still needs by timing how progress, a fraction from 0 to 1, has
 * advanced over a sliding window of measurements. Update appends a timestamped progress value and
 * trims old entries. RemainingTime extrapolates linearly from the reference measurement to the
 * newest one. A Stopwatch supplies the timestamps, so Pause and Start freeze and resume the time
 * that counts, and all state is guarded by a lock on this instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GardeNo.Progress
{
	/// <summary>
	///     This RemainingTimeCalculator class is a helper to estimate the remaining task duration 
	///     mathematically.
	/// </summary>
	public class RemainingTimeCalculator : IRemainingTimeCalculator
	{
		private readonly int m_minimumData;
		private readonly long m_maxDurationTicks;
		private readonly Stopwatch m_clock;

		private readonly Queue<KeyValuePair<long, float>> m_dataQueue;
		private KeyValuePair<long, float> m_currentMeasure;
		/// <summary>
		/// The reference point for the rate. It is first the value queued into an empty queue, and
		/// later the last entry that Trim removed.
		/// </summary>
		private KeyValuePair<long, float> m_oldestMeasureStillInQueue;

		/// <summary>
		///     Construct a new remaining time calculator with given minimum measurement data and a maximum
		///     measurement duration.
		/// </summary>
		/// <param name="minimumData">the minimum amount of measurement data to keep (for estimation).</param>
		/// <param name="maximumDuration">the maximum duration of measurment data to keep (for estimation).</param>
		/// <remarks>
		///     <para>
		///         For optimum accuracy use  a high minimum data amount which keeps a lot of data and a small
		///         maximum duration to keep the measurement up-to-date.
		///     </para>
		///     <para>
		///         These settings should avoid successions of small progresses leading to huge progresses
		///         in the estimation or over time measurements leading to varying progresses in the estimation.
		///     </para>
		/// </remarks>
		public RemainingTimeCalculator(int minimumData, double maximumDuration)
		{
			m_minimumData = minimumData;
			// The window is given in seconds and stored in Stopwatch ticks. For example, 5 seconds
			// at a frequency of 10,000,000 gives 50,000,000 ticks.
			m_maxDurationTicks = (long) (maximumDuration*Stopwatch.Frequency);
			m_dataQueue = new Queue<KeyValuePair<long, float>>(minimumData*2);
			m_clock = Stopwatch.StartNew();
		}

		/// <summary>
		///     Resets the calculator leading to IsAvailable() == false. The calculator starts taking over
		///     new data after this call.
		///     Default implementation resets and clears the internal queue and starts the clock again.
		/// </summary>
		public void Reset()
		{
			lock (this)
			{
				m_dataQueue.Clear();
				// Only the queue and the clock are reset. m_currentMeasure keeps its value, so an
				// Update that repeats that progress right after a reset is still ignored.
				m_clock.Reset();
				m_clock.Start();
			}
		}

		/// <summary>
		///     Moves oldest measuremnets out of the queue depending
		///     on <see cref="m_maxDurationTicks" />. The last <see cref="m_minimumData" /> entries
		///     will be kept to keep data available!
		/// </summary>
		private void Trim()
		{
			lock (this)
			{
				var notOlderThan = m_clock.ElapsedTicks - m_maxDurationTicks;
				// Entries older than the window are dropped, but the queue never goes below
				// m_minimumData entries, so IsAvailable does not turn false just because time has
				// passed.
				while (m_dataQueue.Count > m_minimumData && m_dataQueue.Peek().Key < notOlderThan)
				{
					m_oldestMeasureStillInQueue = m_dataQueue.Dequeue();
				}
			}
		}

		/// <summary>
		///     Adds the new progress measure.
		/// </summary>
		/// <param name="progress">the current progress.</param>
		public void Update(float progress)
		{
			lock (this)
			{
				// A repeated value is not recorded, so the queue holds only changes. Because the
				// initial measure has value 0, a first Update of 0 is ignored.
				if (m_currentMeasure.Value == progress)
					return;

				Trim();

				var now = m_clock.ElapsedTicks;
				m_currentMeasure = new KeyValuePair<long, float>(now, progress);
				m_dataQueue.Enqueue(m_currentMeasure);

				// if the queue is empty
				if (m_dataQueue.Count == 1)
				{
					// The first entry into an empty queue becomes the reference point until Trim
					// replaces it.
					m_oldestMeasureStillInQueue = m_currentMeasure;
				}
			}
		}

		/// <summary>
		///     Resumes measuring the remaining time.
		/// </summary>
		public void Start()
		{
			lock (this)
			{
				m_clock.Start();
			}
		}

		/// <summary>
		///     Pauses measuring the remaining time.
		/// </summary>
		public void Pause()
		{
			lock (this)
			{
				// While the stopwatch is stopped ElapsedTicks does not advance, so paused time
				// counts neither toward the rate nor toward the window.
				m_clock.Stop();
			}
		}

		/// <summary>
		///     Gets the remaining time.
		/// </summary>
		public TimeSpan RemainingTime
		{
			get
			{
				lock (this)
				{
					if (!IsAvailable)
						return TimeSpan.MaxValue;

					// Progress per tick between the reference and the newest measure is applied to
					// what is left. For example, going from 0.2 to 0.5 in 30 s is 0.3 per 30 s, so
					// the remaining 0.5 takes (1-0.5)*30/0.3 = 50 s.
					var sec = m_oldestMeasureStillInQueue;
					var actual = m_currentMeasure;

					// this formula estimates the remaining time via progress percent per time computation
					var totalTicksEstimated = (1.0 - actual.Value)*(actual.Key - sec.Key)/(actual.Value - sec.Value);
					var seconds = totalTicksEstimated/Stopwatch.Frequency;
					return TimeSpan.FromSeconds(seconds);
				}
			}
		}

		/// <summary>
		///     Gets the estimated finish time of the task.
		/// </summary>
		public DateTime EstimatedFinishTime
		{
			get
			{
				var remaining = RemainingTime;
				return remaining == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.Now.Add(remaining);
			}
		}

		/// <summary>
		///     Gets whether there remaining time can be estimated.
		/// </summary>
		public bool IsAvailable
		{
			get
			{
				lock (this)
				{
					// Requires enough entries and a progress difference between the reference and
					// the newest measure, which also keeps RemainingTime from dividing by zero.
					return m_dataQueue.Count >= m_minimumData && m_oldestMeasureStillInQueue.Value != m_currentMeasure.Value;
				}
			}
		}
	}
}
