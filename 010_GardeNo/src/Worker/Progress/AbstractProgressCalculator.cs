/*
 * Base for a worker's progress calculators. A subclass supplies CalculateProgress, and this class
 * scales the result by an optional dependent progress. It stores the result and remaining time in
 * one wrapper that also tracks the worker's current state and its start. RecordInterval moves the
 * wrapper to a new state and passes the ended interval to an overridable hook.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.Worker.Progress
{
	public abstract class AbstractProgressCalculator : IProgressCalculator
	{
		#region constants

		public const Double MEASUREMENT_LIMIT = 0.01;
		public static readonly TimeSpan DEFAULT_TYPICAL_DURATION = TimeSpan.FromSeconds(1.0d);

		#endregion

		#region .CTOR

		protected AbstractProgressCalculator(IWorker worker)
		{
			ArgumentChecker.CheckNotNull(worker);

			this.worker = worker;
			this.workerStateProgressWrapper = new WorkerStateProgressWrapper(this.WorkerStateGetter);
		}

		#endregion

		#region IProgressCalculator

		private WorkerState WorkerStateGetter()
		{
			return this.worker.WorkerState;
		}

		public IWorker Worker
		{
			get
			{
				return worker;
			}
		}

		public WorkerState WorkerState
		{
			get
			{
				return this.Worker.WorkerState;
			}
		}

		public IProgressReportable DependentProgressReportable
		{
			get
			{
				return this.dependentProgressReportable;
			}
			set
			{
				this.dependentProgressReportable = value;
			}
		}

		public IProgress Progress
		{
			get
			{
				TimeSpan remTime;
				var progressValue = CalculateProgress(workerStateProgressWrapper, out remTime);

				// A negative dependent progress is ignored. Otherwise both values are scaled by
				// it, e.g. own progress 0.5 with dependent 0.4 gives 0.2, and 10 s remaining
				// becomes 4 s.
				if (this.dependentProgressReportable != null
				 && this.dependentProgressReportable.Progress.Progress >= 0)
				{
					var depProgress = this.dependentProgressReportable.Progress.Progress;
					progressValue *= depProgress;
					remTime = TimeSpan.FromTicks((Int64)(remTime.Ticks * depProgress));
				}

				this.workerStateProgressWrapper.SetProgress(progressValue);
				this.workerStateProgressWrapper.SetRemainingDuration(remTime);
				// The same wrapper object is returned on every read, so a caller holding it sees
				// later updates.
				return workerStateProgressWrapper;
			}
		}

		public virtual TimeSpan TypicalDuration
		{
			get
			{
				// MinValue marks an unset duration, which reads as the one-second default; the
				// setter accepts zero and above.
				if (this.typicalDuration == TimeSpan.MinValue)
				{
					return DEFAULT_TYPICAL_DURATION;
				}
				return this.typicalDuration;
			}
			set
			{
				ArgumentChecker.CheckTrue(TimeSpan.Zero.CompareTo(value) <= 0,
				                          "Typical duration (={0}) must be greater than {1}");
				this.typicalDuration = value;
			}
		}

		protected Boolean HasTypicalDurationSet
		{
			get
			{
				return this.typicalDuration != TimeSpan.MinValue;
			}
		}

		public virtual void Clear()
		{
			lock (this)
			{
				this.workerStateProgressWrapper.Init();
			}
		}

		public DateTime CurrentStateStartTime
		{
			get
			{
				return this.workerStateProgressWrapper.GetBeginSinceOwnTime();
			}
		}

		public void RecordInterval(WorkerState state)
		{
			var endTime = DateTime.Now;
			DateTime intervalStartTime;
			TimeSpan intervalDuration;
			lock (this)
			{
				intervalStartTime = this.workerStateProgressWrapper.GetBeginSinceOwnTime();
				// The interval runs from the start of the current state to now. The wrapper then
				// enters the new state at that same instant, so consecutive intervals meet without
				// gaps.
				intervalDuration = endTime.Subtract(intervalStartTime);
				this.workerStateProgressWrapper.SetWorkerState(state, endTime);
			}
			// Called after the lock is released, with the new state and the ended interval's start
			// and length.
			RecordInterval(state, intervalStartTime, intervalDuration);
		}

		protected virtual void RecordInterval(WorkerState intervalState, DateTime intervalStartTime, TimeSpan intervalDuration)
		{
		}
		#endregion

		#region QueryWorkerProgress (interface IProgressReportable)

		public virtual void QueryWorkerProgress(WorkerStatus workerStatus)
		{
			// workerStatus.Progress must be a DefaultProgress, since it is cast to one before
			// copying.
			ArgumentChecker.CheckNotNull(workerStatus);
			((DefaultProgress)(workerStatus.Progress)).CopyFrom(this.Progress);
			workerStatus.CurrentStateStartTime = this.CurrentStateStartTime;
		}
		#endregion

		#region handling for direct/standalone calculator has been set

		protected abstract Double CalculateProgress(IProgress currentProgress, out TimeSpan remaingingTime);

		#endregion

		private readonly IWorker worker;
		private readonly WorkerStateProgressWrapper workerStateProgressWrapper;
		private TimeSpan typicalDuration = TimeSpan.MinValue;
		private IProgressReportable dependentProgressReportable;

	}
}
