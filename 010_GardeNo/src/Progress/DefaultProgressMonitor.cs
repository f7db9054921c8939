/*
 * Tracks one running subtask at a time, passes its progress to subscribers and supplies an
 * estimate of when it will finish. StartTask creates a ProgressMonitorTask, hands it this monitor,
 * stores it as the inner task and reports it once. The IProgressSubTaskController methods raise
 * UpdateProgress and compute finish-time estimates. Most read-only properties forward to the inner
 * task and return neutral values while none exists. Cancellation is split in two: Cancel forwards
 * to the inner task, while RequestCancel and registered cancellation tokens only set the
 * CancelRequested flag.
 */
using System;
using System.Threading;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Progress
{
	/// <summary>
	///     A default progress monitor for subtasks with cancel support and estimated finish time.
	/// </summary>
	public class DefaultProgressMonitor : IProgressMonitor, IDisposable, IProgressSubTaskController
	{
		/// <summary>
		/// Holds the current or last subtask. Only StartTask replaces it, and it stays in place
		/// after it finishes, so the forwarding properties keep showing its final values.
		/// </summary>
		private ProgressMonitorTask m_innerMonitor;
		/// <summary>
		/// Only RequestCancel sets this flag, and nothing in this class clears it, so it stays set
		/// across later tasks.
		/// </summary>
		private bool m_cancelRequested;
		private bool m_cancelEnabled = true;
		private CancelEnabledChangedDelegate m_cancelEnabledChanged;
		private UpdateProgressDelegate m_updateProgress;
		/// <summary>
		/// Starts as an empty array rather than null, so the loops that dispose the registrations
		/// can run without a null check.
		/// </summary>
		private CancellationTokenRegistration[] m_cancellationTokenRegistrations = new CancellationTokenRegistration[0];

		/// <summary>
		///     Constructs a new default progress monitor instance.
		/// </summary>
		public DefaultProgressMonitor()
		{
		}

		/// <summary>
		///     Constructs a new default progress monitor instance.
		/// </summary>
		/// <param name="updateProgressDelegate">a delegate method which updates the progress</param>
		/// <param name="cancelEnabledChangedDelegate">a delegate method which gets informed when cancellation is allowed</param>
		public DefaultProgressMonitor(UpdateProgressDelegate updateProgressDelegate,
			CancelEnabledChangedDelegate cancelEnabledChangedDelegate)
			: this()
		{
			ArgumentChecker.CheckNotNull(updateProgressDelegate, "updateProgressDelegate");

			// Only the progress delegate is required. The cancel-enabled delegate may be null, and
			// in that case it is not subscribed.
			UpdateProgress += updateProgressDelegate;
			if (cancelEnabledChangedDelegate != null)
			{
				CancelEnabledChanged += cancelEnabledChangedDelegate;
			}
		}

		/// <summary>
		///     Called when property <see cref="CancelEnabled" /> is changed.
		/// </summary>
		public event CancelEnabledChangedDelegate CancelEnabledChanged
		{
			// define concurrent-safe accessors here
			add
			{
			    // Subscription is lock-free: the combined delegate is written only if the field
			    // still holds the value it was built from. Otherwise the loop reads the field
			    // again and retries, so concurrent subscribers are never lost.
			    CancelEnabledChangedDelegate original, prev;
				do
				{
					original = m_cancelEnabledChanged;
					prev = System.Threading.Interlocked.CompareExchange(ref m_cancelEnabledChanged,
						(CancelEnabledChangedDelegate) Delegate.Combine(original, value), original);
				} while (prev != original); // already modified in the meantime -> try again
			}
			remove
			{
			    // Removal uses the same compare-and-swap retry as add, so a removal racing with
			    // another change is applied to the newest delegate list.
			    CancelEnabledChangedDelegate original, prev;
				do
				{
					original = m_cancelEnabledChanged;
					prev = System.Threading.Interlocked.CompareExchange(ref m_cancelEnabledChanged,
						(CancelEnabledChangedDelegate) Delegate.Remove(original, value), original);
				} while (prev != original); // already modified in the meantime -> try again
			}
		}

		/// <summary>
		///     Triggered when UpdateProgress is triggered.
		/// </summary>
		public event UpdateProgressDelegate UpdateProgress
		{
			// define concurrent-safe accessors here
			add
			{
                // Uses the same compare-and-swap pattern as CancelEnabledChanged, here for the
                // progress delegate.
                UpdateProgressDelegate original, prev;
				do
				{
					original = m_updateProgress;
					prev = System.Threading.Interlocked.CompareExchange(ref m_updateProgress,
						(UpdateProgressDelegate) Delegate.Combine(original, value), original);
				} while (prev != original); // already modified in the meantime -> try again
			}
			remove
			{
                UpdateProgressDelegate original, prev;
				do
				{
					original = m_updateProgress;
					prev = System.Threading.Interlocked.CompareExchange(ref m_updateProgress,
						(UpdateProgressDelegate) Delegate.Remove(original, value), original);
				} while (prev != original); // already modified in the meantime -> try again
			}
		}

		/// <summary>
		///     Dispose call aborts any existing subtask.
		/// </summary>
		public void Dispose()
		{
			// Registrations are disposed first, so a token cancelled later no longer calls
			// RequestCancel on this monitor. The inner task is disposed after that.
			CancelCancellationTokenRegistrations();

			if (m_innerMonitor != null)
			{
				m_innerMonitor.Dispose();
			}
		}

		// this method handles the update progress
		/// <summary>
		///     Informs this monitor when progress is updated.
		/// </summary>
		/// <param name="progressMonitorTask">the progress monitor task that forwards the update.</param>
		void IProgressSubTaskController.FireProgressChanged(IProgressMonitorTask progressMonitorTask)
		{
			ArgumentChecker.CheckNotNull(progressMonitorTask, "progressMonitorTask");

			// Subscribers receive this monitor's overall Progress together with the task that
			// reported the change.
			if (m_updateProgress != null)
			{
				m_updateProgress(Progress, progressMonitorTask, this);
			}

			// unregister once we are finished/canceled, but we can only do so if we are not on the inner thread
			if (m_innerMonitor != null && (m_innerMonitor.State == ProgressMonitorTaskState.Finished ||
			    m_innerMonitor.State == ProgressMonitorTaskState.Canceled))
			{
				// Once the task has finished or been cancelled, its token registrations are
				// disposed and the array is reset, so tokens registered for that run stop
				// affecting this monitor.
				for (int i = 0; i < m_cancellationTokenRegistrations.Length; i++)
				{
					m_cancellationTokenRegistrations[i].Dispose();
				}
				m_cancellationTokenRegistrations = new CancellationTokenRegistration[0];
			}
		}

		// this method handles the estimating of the finish time
		/// <summary>
		///     Estimates a finish time for task.
		/// </summary>
		/// <param name="progressMonitorTask">the progress monitor task to be estimated.</param>
		/// <param name="prevEstimateCompletionTime">the previous estimation.</param>
		/// <returns>the new estimated time of completion.</returns>
		DateTime IProgressSubTaskController.JumpAndFilterNewEstimatedFinishTime(IProgressMonitorTask progressMonitorTask,
			DateTime prevEstimateCompletionTime)
		{
			ArgumentChecker.CheckNotNull(progressMonitorTask, "progressMonitorTask");

			// not enough data to calculate the average
			if (progressMonitorTask.Progress <= 0.01)
			{
				// Below one percent there is too little history to extrapolate. DateTime.MaxValue
				// means no estimate, and the check further down treats the same value as no
				// previous estimate.
				return DateTime.MaxValue;
			}

			double estimatedTicksNeeded;
			// The width of the tolerance band shrinks toward the end. With 60 percent or less done
			// it is capped at 0.4, at 90 percent it is 0.1, and progress above 1 clamps it to 0.
			double timeFactorScalingRange = 1.0 - progressMonitorTask.Progress;
			double maxTimeFactorScaling = 0.4;
			// slow things down...with smaller progress scale even further
			if (timeFactorScalingRange > maxTimeFactorScaling)
			{
				timeFactorScalingRange = maxTimeFactorScaling;
			}
			else if (timeFactorScalingRange < 0)
			{
				timeFactorScalingRange = 0.0;
			}

			var progress = progressMonitorTask.Progress;
			var ticksPassed = progressMonitorTask.Duration.Ticks;

			// Linear extrapolation, then padded by a third of the band. For example, progress 0.5
			// after 60 s gives a band of 0.4, a base of 0.5*60/0.5 = 60 s, and 76 s after
			// multiplying by 1+0.4/1.5, so the band runs from 45.6 s to 106.4 s.
			estimatedTicksNeeded = (1 - progress)*ticksPassed/progress;
			estimatedTicksNeeded *= (1.0 + timeFactorScalingRange/1.5);

			var estimatedLowerTicks = estimatedTicksNeeded*(1 - timeFactorScalingRange);
			var estimatedUpperTicks = estimatedTicksNeeded*(1 + timeFactorScalingRange);

			// if there exists a prior prognosis check whether it is still valid...
			// If always a new timestamp is returned the estimated 
			// finish time horizon moves away and falsifys estimation...
			// running time is within the validation rage of the prior estimation -> remain old estimated time
			if (prevEstimateCompletionTime != DateTime.MaxValue)
			{
				// Ticks left until the previous estimate. If that estimate is 80 s away, it lies
				// within 45.6 to 106.4 s and is kept, which stops the shown finish time from
				// drifting on every update.
				var diff = prevEstimateCompletionTime.Subtract(DateTime.Now).Ticks;
				if (estimatedLowerTicks <= diff && diff <= estimatedUpperTicks)
				{
					// no adjustment
					return prevEstimateCompletionTime;
				}
			}

			// too rough an estimate -> adjust calculation...
			estimatedTicksNeeded += (estimatedUpperTicks - estimatedTicksNeeded)/2;

			// When the previous estimate falls outside the band, the new value moves halfway
			// toward the upper bound, so 76 s becomes 76 + (106.4 - 76)/2 = 91.2 s from now.
			return DateTime.Now.AddTicks((long) estimatedTicksNeeded);
		}

		/// <summary>
		///     Gets the currently running task.
		/// </summary>
		public IProgressMonitorTask CurrentTask
		{
			get { return m_innerMonitor != null ? m_innerMonitor.CurrentTask : null; }
		}

		/// <summary>
		///     Gets the current progress state.
		/// </summary>
		public double Progress
		{
			// Returns zero before any task has been started.
			get { return m_innerMonitor != null ? m_innerMonitor.Progress : 0; }
		}

		/// <summary>
		///     Check if one monitor's task is running.
		/// </summary>
		public bool IsRunning
		{
			get { return m_innerMonitor != null && m_innerMonitor.IsRunning; }
		}

		/// <summary>
		///     Gets whether the task has been requested to cancel.
		/// </summary>
		public bool CancelRequested
		{
			get
			{
				lock (this)
				{
					return m_cancelRequested;
				}
			}
		}

		/// <summary>The name the file shredder's window model reads (same as <see cref="CancelRequested" />).</summary>
		public bool IsCancelRequested => CancelRequested;

		/// <summary>
		///     Gets or sets whether the task should enable its cancel support.
		/// </summary>
		public bool CancelEnabled
		{
			// The getter reads without locking, and the setter locks only around the
			// compare-and-set.
			get { return m_cancelEnabled; }
			set
			{
				lock (this)
				{
					// Assigning the current value does nothing, so CancelEnabledChanged fires only
					// on a real change.
					if (m_cancelEnabled == value)
					{
						return;
					}
					m_cancelEnabled = value;
				}

				// enable/disable cancel processing in UI
				if (m_cancelEnabledChanged != null)
				{
					// Raised after the lock is released, so subscriber code never runs while this
					// monitor is locked.
					m_cancelEnabledChanged(m_cancelEnabled);
				}
			}
		}

		/// <summary>
		///     Gets the start time of the current task.
		/// </summary>
		public DateTime StartTime
		{
			// Returns DateTime.MaxValue when no task exists, the same value FinishTime and
			// EstimatedFinishTime return in that case.
			get { return m_innerMonitor != null ? m_innerMonitor.StartTime : DateTime.MaxValue; }
		}

		/// <summary>
		///     Gets the finish time of the original task.
		/// </summary>
		public DateTime FinishTime
		{
			get { return m_innerMonitor != null ? m_innerMonitor.FinishTime : DateTime.MaxValue; }
		}

		/// <summary>
		///     Gets the completion duration of the original task.
		/// </summary>
		public TimeSpan Duration
		{
			get { return m_innerMonitor != null ? m_innerMonitor.Duration : TimeSpan.Zero; }
		}

		/// <summary>
		/// Gets the overall time (the time from the beginning until the estimated end) of the current running task.
		/// </summary>
		public DateRange DurationRange
		{
            // Built from StartTime and Duration, so without a task it combines DateTime.MaxValue
            // with a zero duration.
            get { return new DateRange(StartTime, Duration); }
		}

		/// <summary>
		///     Gets the remaining time of the original task.
		/// </summary>
		public TimeSpan RemainingTime
		{
			get { return m_innerMonitor != null ? m_innerMonitor.RemainingTime : TimeSpan.Zero; }
		}

		/// <summary>
		///     Gets the estimated finish time of the original task.
		/// </summary>
		public DateTime EstimatedFinishTime
		{
			get { return m_innerMonitor != null ? m_innerMonitor.EstimatedFinishTime : DateTime.MaxValue; }
		}

		/// <summary>
		///     Starts a subtask. The monitor will forward all calls to the outer monitor
		///     while changing the progress. Statically canceling is not allowed,
		///     but the overall task can be canceled externally. The subtask is aborted when
		///     the monitor is disposed!
		/// </summary>
		/// <param name="id">the unique id of the subtask.</param>
		/// <param name="totalWork">the work to be completed in total, for unknown number of steps use <see cref="ProgressMonitorConstants.UNKNOWN_WORK" />.</param>
		/// <param name="argName1">the name of an optional argument (i.e. %fileName%).</param>
		/// <param name="argValue1">the value of the argument to replace (i.e. ApplicationUpdate.exe).</param>
		/// <param name="argName2">the name of an optional argument (i.e. %serverName%).</param>
		/// <param name="argValue2">the value of the argument to replace (i.e. 127.0.0.1).</param>
		/// <param name="argName3">the name of an optional argument.</param>
		/// <param name="argValue3">the value of the argument to replace.</param>
		/// <param name="argName4">the name of an optional argument.</param>
		/// <param name="argValue4">the value of the argument to replace.</param>
		/// <param name="argName5">the name of an optional argument.</param>
		/// <param name="argValue5">the value of the argument to replace.</param>
		/// <param name="argName6">the name of an optional argument.</param>
		/// <param name="argValue6">the value of the argument to replace.</param>
		/// <param name="argName7">the name of an optional argument.</param>
		/// <param name="argValue7">the value of the argument to replace.</param>
		/// <param name="argName8">the name of an optional argument.</param>
		/// <param name="argValue8">the value of the argument to replace.</param>
		/// <param name="argName9">the name of an optional argument.</param>
		/// <param name="argValue9">the value of the argument to replace.</param>
		/// <returns><code>ProgressMonitorTask</code>.</returns>
		public IProgressMonitorTask StartTask(
			string id, long totalWork = ProgressMonitorConstants.UNKNOWN_WORK,
			string argName1 = null, object argValue1 = null, string argName2 = null, object argValue2 = null,
			string argName3 = null, object argValue3 = null, string argName4 = null, object argValue4 = null,
			string argName5 = null, object argValue5 = null, string argName6 = null, object argValue6 = null,
			string argName7 = null, object argValue7 = null, string argName8 = null, object argValue8 = null,
			string argName9 = null, object argValue9 = null)
		{
			ProgressMonitorTask newInnerMonitor;
			lock (this)
			{
				// A finished or cancelled previous task may be replaced, but a running one makes
				// this throw. The check and the swap happen under the same lock, so two callers
				// cannot both start a task.
				if (m_innerMonitor != null && m_innerMonitor.IsRunning)
					throw new ArgumentException("Starting multiple concurrent sub monitor tasks is not supported");

				// The last argument is this monitor, which implements IProgressSubTaskController.
				newInnerMonitor = new ProgressMonitorTask(id, totalWork, 0, null, this);
				// Each name and value pair is stored only when its name is non-null, and a null
				// value paired with a name is still stored.
				if (argName1 != null)
				{
					newInnerMonitor[argName1] = argValue1;
				}
				if (argName2 != null)
				{
					newInnerMonitor[argName2] = argValue2;
				}
				if (argName3 != null)
				{
					newInnerMonitor[argName3] = argValue3;
				}
				if (argName4 != null)
				{
					newInnerMonitor[argName4] = argValue4;
				}
				if (argName5 != null)
				{
					newInnerMonitor[argName5] = argValue5;
				}
				if (argName6 != null)
				{
					newInnerMonitor[argName6] = argValue6;
				}
				if (argName7 != null)
				{
					newInnerMonitor[argName7] = argValue7;
				}
				if (argName8 != null)
				{
					newInnerMonitor[argName8] = argValue8;
				}
				if (argName9 != null)
				{
					newInnerMonitor[argName9] = argValue9;
				}
				// The field switches only after all arguments are set, so readers never see a
				// partly configured task. The notification that follows runs outside the lock.
				m_innerMonitor = newInnerMonitor;
			}
		    ((IProgressSubTaskController) this).FireProgressChanged(newInnerMonitor);
			return newInnerMonitor;
		}

		/// <summary>
		///     Cancels the current task if the cancel support is enabled. If the support is disabled nothing happens.
		/// </summary>
		public void Cancel()
		{
			// Without a task this does nothing, and it never changes CancelRequested.
			if (m_innerMonitor != null)
			{
				m_innerMonitor.Cancel();
			}
		}

		/// <summary>
		///     Registers a task cancellation token which get cancelled when the monitor get disposed.
		/// </summary>
		/// <param name="token">the token to be disposed when monitor is disposed.</param>
		public void RegisterCancellationToken(CancellationToken token)
		{
			ArgumentChecker.CheckNotNull(token, "token");
			// Each registration calls RequestCancel when its token is cancelled, and it is kept so
			// that Dispose or the end of the task can unregister it.
			m_cancellationTokenRegistrations =
				m_cancellationTokenRegistrations
				.Add(token.Register(RequestCancel));
		}

		/// <summary>
		///     Cancels the registrations.
		/// </summary>
		private void CancelCancellationTokenRegistrations()
		{
			for (int i = 0; i < m_cancellationTokenRegistrations.Length; i++)
			{
				m_cancellationTokenRegistrations[i].Dispose();
			}
			m_cancellationTokenRegistrations = new CancellationTokenRegistration[0];
		}

		/// <summary>
		///     Request the monitor to perform cancellation. If specified the monitor
		///     cancels its operation.
		/// </summary>
		public void RequestCancel()
		{
			lock (this)
			{
				// Only sets the flag and does not cancel the running task, so code that should
				// stop has to read CancelRequested.
				m_cancelRequested = true;
			}
		}
	}
}
