using System;
using System.Linq;
using System.Collections.Generic;

using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Logging;

namespace GardeNo.Worker.Progress
{
	/// <summary>
	/// Represents a task for iterative jobs.
	/// </summary>
	public class WorkTask : IWorkTask, IDisposable, ITaskInfo, IWorkTaskRecorder
	{
		/// <summary>
		/// The data object that represents the current state of the task.
		/// </summary>
		private readonly WorkTaskInfo m_TaskInfo;
		/// <summary>
		/// The parent task total units of computation.
		/// </summary>
		private long m_ExternalTotalWork;
		/// <summary>
		/// Determines, whether the parent total units of computation can be change.
		/// </summary>
		private readonly bool m_AllowChangeOfExternalTotalWork;
		/// <summary>
		/// The last report about the task's state.
		/// </summary>
		private long[] m_LastOutData;
		/// <summary>
		/// The task writer, that reports the state of this task.
		/// </summary>
		private IWorkTaskEventListener? m_TaskWriter;
		/// <summary>
		/// The task recorder.
		/// </summary>
		private IWorkTaskRecorder? m_TaskRecorder;
		/// <summary>
		/// The units of computation of the next sub-task.
		/// </summary>
		private long m_NextSubTaskWork = -1;

		/// <summary>
		/// Creates a new instance of this class by the specified total unit of computations.
		/// </summary>
		/// <param name="taskId">
		/// The task identifier that is used for the message.
		/// </param>
		/// <param name="totalWork">
		/// The overall units of computation for this task. 
		/// </param>
		/// <param name="allowChangeOfExternalTotalWork">
		/// Determines, whether the parent total units of computation can be change.
		/// </param>
		protected internal WorkTask(string taskId, long totalWork, 
									 bool allowChangeOfExternalTotalWork = false)
		{
			// The task id is also the base of the resource key for its message, so it may not be
			// null.
			ArgumentChecker.CheckNotNull(taskId, nameof(taskId));
			this.m_TaskInfo = new WorkTaskInfo(taskId);
			// TotalWork is set before Work is ever written, because the Work setter clamps to it;
			// a negative value is stored as zero.
			this.TaskInfo.TotalWork = totalWork;
			this.TaskInfo.Size = 0;
			this.m_AllowChangeOfExternalTotalWork = allowChangeOfExternalTotalWork;
			// The parent budget starts equal to this task's own total, so ExternalWork equals Work
			// until TotalWork changes.
			this.m_ExternalTotalWork = totalWork;
		}

		internal void AttachToTaskListener(IWorkTaskEventListener e)
		{
			// The writer is swapped under the same lock TryGetTaskWriter uses, so a reader sees
			// either the old or the new writer, never a half state.
			lock (this)
			{
				this.m_TaskWriter = e;
			}
		}

		/// <summary>
		/// Tries to get a task writer.
		/// </summary>
		/// <param name="e">
		/// The task writer.
		/// </param>
		/// <param name="remove">
		/// Determines whether the task writer is removed from this task.
		/// </param>
		/// <returns>
		/// Tells whether a task writer was found.
		/// </returns>
		private bool TryGetTaskWriter(out IWorkTaskEventListener e, bool remove)
        {
			lock (this)
			{
				// Reading and clearing happen in one lock, so when remove is true only one caller
				// can get the writer and send the final code.
				IWorkTaskEventListener t = this.m_TaskWriter;
				if (remove)
				{
					this.m_TaskWriter = null;
				}
				e = t;
				return t != null;
			}
		}

		/// <summary>
		/// Read progress information of the task.
		/// </summary>
		/// <returns>
		/// An array containing the following information; 0-Index = run duration since last report;
		/// 1-Index = external units of computation executed since last report; 
		/// 2-Index = units of computation executed since last report.
		/// </returns>
		internal long[] PopProgressData()
		{
			// actually read progress
			long[] res_out = this.ReadOutData();
			// calculate result
			long[] res = new long[res_out.Length];
			// last out data exists
			if (m_LastOutData != null && m_LastOutData.Length == res_out.Length)
			{
				// for any entry
				for (int i = 0; i < res.Length; i++)
				{
					// calculate difference of the current progress information against last report
					res[i] = res_out[i] - m_LastOutData[i];
				}
			}
			// last out data doesn't exist
			else
			{
				// for any entry
				for (int i = 0; i < res.Length; i++)
				{
					// current progress information
					res[i] = res_out[i];
				}
			}
			// store new out data
			m_LastOutData = res_out;
			// returns the calculated progress information
			return res;
		}

		/// <summary>
		/// Called to read progress information of the task.
		/// </summary>
		/// <returns>
		/// An array containing the following information; 0-Index = duration of the last run;
		/// 1-Index = external units of computation executed; 2-Index = units of computation.
		/// </returns>
		protected virtual long[] ReadOutData()
		{
			// While progress is unknown, both work figures are reported as zero so that consumers
			// of the deltas add nothing; only the duration still grows.
			return new long[] { this.Progress.RunDuration.Ticks,
								this.Progress.IsUnkown ? 0 : this.ExternalWork,
								this.Progress.IsUnkown ? 0 : (long)(this.Progress.Progress * Size) };
		}

        /// <summary>
        /// The task information.
        /// </summary>
        public WorkTaskInfo TaskInfo { get { return this.m_TaskInfo; } }

        /// <summary>
        /// Finishes the current task.
        /// </summary>
        public void Dispose()
		{
			// Disposing counts as a normal finish, so a using block always reports COMPLETE unless
			// Cancel or Revert already took the writer.
			this.Finish();
		}

		/// <summary>
		/// Gets the concrete progress from the interface.
		/// </summary>
		/// <returns>
		/// The concrete progress.
		/// </returns>
		private DefaultProgress GetProgress()
        {
			// The cast holds because the progress property's default factory creates a
			// DefaultProgress and Clone copies into a new one.
			return (DefaultProgress)TaskInfo.Progress;
		}

		/// <summary>
		/// Pauses this work task, i.e. any ongoing unit of computation won't be counted as
		/// run duration.
		/// </summary>
		/// <param name="pauseDuration">
		/// The length of time pause should last.
		/// </param>
		internal void AddPauseDuration(TimeSpan pauseDuration)
		{
			// Paused time is subtracted from the run duration, not from the work done.
			this.GetProgress().AddPauseDuration(pauseDuration);
		}

		/// <summary>
		/// Cancels this process. This is possible, when the process owns an
		/// external task.
		/// </summary>
		public virtual void Cancel()
		{
			// sets the last timestamp
			this.GetProgress().UpdateDuration(DateTime.Now);
			// updates the state 
			this.Work = this.TotalWork;
			// updates the progress
			this.GetProgress().Progress = 1;
			// update external progress
			if (TryGetTaskWriter(out IWorkTaskEventListener w, true))
			{
				// The writer was removed before this call, so a second Cancel or a later Finish
				// sends nothing further.
				w.TaskEvent(this, TaskEvent.CANCELED);
			}
		}

		/// <summary>
		/// Finishes this process. This is possible, when the process owns an
		/// external task.
		/// </summary>
		public virtual void Finish()
		{
			// sets the last timestamp
			this.GetProgress().UpdateDuration(DateTime.Now);
			// updates the state 
			this.TaskInfo.Work = this.TotalWork;
			// updates the progress
			this.GetProgress().Progress = 1;
			// update external progress
			if (TryGetTaskWriter(out IWorkTaskEventListener w, true))
			{
				// As in Cancel, the writer is detached first, so COMPLETE is sent at most once per
				// task.
				w.TaskEvent(this, TaskEvent.COMPLETE);
			}
		}

		/// <summary>
		/// Reverts this process i.e. the state and the progress is zero.
		/// </summary>
		public virtual void Revert()
		{
			// update external progress
			if (TryGetTaskWriter(out IWorkTaskEventListener w, true))
			{
				// REVERT is sent before the counters are reset, so the writer still sees the work
				// and size being taken back.
				w.TaskEvent(this, TaskEvent.REVERT);
			}
			// updates the task state 
			this.TaskInfo.Work = 0;
			// updates the task size
			this.TaskInfo.Size = 0;
			// updates the progress
			GetProgress().Clear();
		}

        /// <summary>
        /// Gets or sets the units of computation of the next sub-task.
        /// </summary>
        public long NextSubTaskWork
        {
            get
            {
                // A negative stored value means no limit was set, so the next sub-task gets
                // everything that is left.
                if (m_NextSubTaskWork < 0)
                {
                    return RemainingWork;
                }
                else
                {
                    // A set limit never exceeds what is left, e.g. a limit of 50 with 30 remaining
                    // gives 30.
                    return Math.Min(m_NextSubTaskWork, RemainingWork);
                }
            }
            set
            {
                m_NextSubTaskWork = value;
            }
        }

        /// <summary>
        /// Determine whether the task was cancelled.
        /// </summary>
        public bool CancelRequested
        {
            get
            {
                // Without a writer the task is treated as cancelled, so loops that poll this stop
                // once the task is finished, cancelled or reverted.
                return this.TryGetTaskWriter(out IWorkTaskEventListener i, false) ? i.CancelRequested : true;
            }
        }        

        /// <summary>
        /// Records a new sub-task, that performs the specified units of computation of this task.
        /// </summary>
        /// <param name="taskId">
        /// The task id that will show up in the logs and notifications.
        /// </param>
        /// <param name="totalWork">
        /// The total units of computation of the sub-task.
        /// </param>
        /// <param name="parentTotalWork">
        /// The units of computation of this task, that are performed by the sub-task.
        /// </param>
        /// <returns>
        /// A new sub-task.
        /// </returns>
        public IWorkTask RecordSubTask(string taskId, 
            long totalWork, long parentTotalWork = -1,
            string? argName1 = null, object? argValue1 = null,
            string? argName2 = null, object? argValue2 = null,
            string? argName3 = null, object? argValue3 = null,
            string? argName4 = null, object? argValue4 = null,
            string? argName5 = null, object? argValue5 = null,
            string? argName6 = null, object? argValue6 = null,
            string? argName7 = null, object? argValue7 = null,
            string? argName8 = null, object? argValue8 = null,
            string? argName9 = null, object? argValue9 = null,
            string? argName10 = null, object? argValue10 = null)
        {
			if (TryGetTaskWriter(out IWorkTaskEventListener i, false))
			{
				// A given parent share is cut to what remains, e.g. 80 asked with 60 left gives
				// 60; a negative one takes NextSubTaskWork.
				parentTotalWork = parentTotalWork < 0 ? 
					this.NextSubTaskWork : Math.Min(parentTotalWork,this.RemainingWork);
				// A negative sub-task total means the sub-task counts in the same units as its
				// share of this task.
				totalWork = totalWork < 0 ? parentTotalWork : totalWork;
				return i.RecordTask(this, parentTotalWork, taskId, totalWork,
					argName1, argValue1, argName2, argValue2, argName3, argValue3, argName4, argValue4, argName5, argValue5,
					argName6, argValue6, argName7, argValue7, argName8, argValue8, argName9, argValue9, argName10, argValue10);
			}
			else
			{
				// The writer is gone after Finish, Cancel or Revert, so sub-tasks can only be made
				// while the task is open.
				throw new IllegalStateException("Writer doesn't exists anymore.");
			}
		}

        /// <summary>
        /// Records a new sub-task, that performs the specified units of computation of this task.
        /// Calling it multiple times creates separate sub-tasks.
        /// </summary>
        /// <param name="taskId">
        /// The task id that will show up in the logs and notifications.
        /// </param>
        /// <param name="parentTotalWork">
        /// The units of computation of this task, that are performed by the sub-task.
        /// </param>
        /// <returns>
        /// A new sub-task.
        /// </returns>
        public IWorkTask RecordSubTask(string taskId, long parentTotalWork = -1,
            string? argName1 = null, object? argValue1 = null,
            string? argName2 = null, object? argValue2 = null,
            string? argName3 = null, object? argValue3 = null,
            string? argName4 = null, object? argValue4 = null,
            string? argName5 = null, object? argValue5 = null,
            string? argName6 = null, object? argValue6 = null,
            string? argName7 = null, object? argValue7 = null,
            string? argName8 = null, object? argValue8 = null,
            string? argName9 = null, object? argValue9 = null,
            string? argName10 = null, object? argValue10 = null)
        {
			// Passing -1 as total makes the sub-task total equal to its parent share.
			return this.RecordSubTask(taskId, -1, parentTotalWork,
				argName1, argValue1, argName2, argValue2, argName3, argValue3, argName4, argValue4, argName5, argValue5,
				argName6, argValue6, argName7, argValue7, argName8, argValue8, argName9, argValue9, argName10, argValue10);
		}
		
		/// <summary>
		/// Notifies the listener of this task that has made some progress.
		/// </summary>
		private void NotifyProgress()
        {
            // Without a writer, progress changes are kept locally but not reported.
            if (TryGetTaskWriter(out IWorkTaskEventListener i, false))
            {
                i.TaskEvent(this, TaskEvent.UPDATE);
            }
        }

		/// <summary>
		/// Gets the task identifier.
		/// </summary>
		public string TaskId { get { return m_TaskInfo.TaskId; } }
		/// <summary>
		/// Gets the names of the arguments.
		/// </summary>
		public string[] ArgumentNames { get { return m_TaskInfo.ArgumentNames; } }

		/// <summary>
		/// Gets the values of the arguments.
		/// </summary>
		public object[] ArgumentValues { get { return m_TaskInfo.ArgumentValues; } }

		/// <summary>
		/// Gets the progress.
		/// </summary>
		public IProgress Progress { get { return m_TaskInfo.Progress; } }

		/// <summary>
		/// Gets the value of an argument.
		/// </summary>
		/// <param name="argumentName">
		/// The name of the argument.
		/// </param>
		/// <returns>
		/// The value of an argument.
		/// </returns>
		public object this[string argumentName]
		{
			get
			{
				return m_TaskInfo[argumentName];
			}
			set
			{
				m_TaskInfo[argumentName] = value;
			}
		}

		/// <summary>
		/// Removes an argument by the specified argument name.
		/// </summary>
		/// <param name="argumentName">
		/// The name of the argument.
		/// </param>
		/// <returns>
		/// The value of the removed argument.
		/// </returns>
		public object? RemoveArgument(string argumentName)
		{
			return m_TaskInfo.RemoveArgument(argumentName);
		}

		/// <summary>
		/// Gets the parent total unit of computations.
		/// </summary>
		public long ExternalTotalWork { get { return this.m_ExternalTotalWork; } }

		/// <summary>
		/// Gets or set the total unit of computations.
		/// </summary>
		public long TotalWork
		{
			get
			{
				return TaskInfo.TotalWork;
			}
			set
			{
				TaskInfo.TotalWork = value;
				long previousWork = this.TaskInfo.Work;
				// apply again, because the value can be less
				this.Work = previousWork;
				// Only when allowed does the parent budget follow the new total; otherwise
				// ExternalWork scales Work into the fixed parent budget.
				if (this.m_AllowChangeOfExternalTotalWork)
				{
					m_ExternalTotalWork = TaskInfo.TotalWork;
				}
				// When Work stayed the same, the fraction still changed with the new total.
				if (previousWork == this.TaskInfo.Work)
				{
					ReportProgress();
					NotifyProgress();
				}
			}
		}

		/// <summary>
		/// Gets the parent unit of computations.
		/// </summary>
		public long ExternalWork { get { return TotalWork == 0 ? m_ExternalTotalWork : m_ExternalTotalWork * Work / TotalWork; } }

		/// <summary>
		/// The remaining amount of units of computation, until the task is done.
		/// </summary>
		/// <returns>
		/// The reaming amount of units of computation.
		/// </returns>
		public long RemainingWork { get { return TotalWork - Work; } }

		/// <summary>
		/// Gets or sets the units of computation, that are done by the task.
		/// </summary>
		public long Work 
		{
			get
			{
				return TaskInfo.Work;
			}
			set
			{
				// check the argument
				ArgumentChecker.CheckRange(value, 0, long.MaxValue, nameof(value));
				// set the converted value
				if (value > TaskInfo.TotalWork)
				{
					// Values above the total are clamped instead of rejected, so over-reporting
					// ends at full progress.
					value = TaskInfo.TotalWork;
				}
				// check if there was an changed
				if (value - TaskInfo.Work != 0)
				{
					// adopt task's unit of computation done
					TaskInfo.Work = value;
					// Progress and notification run only on an actual change, so repeated equal
					// values send no updates.
					ReportProgress();
					NotifyProgress();
				}
			}
		}

		/// <summary>
		/// Reports the progress of this process.
		/// </summary>
		private void ReportProgress()
		{
			double p;
			// TotalWork is stored clamped at zero, so this branch is not reached through the shown
			// setters.
			if (TotalWork < 0)
			{
				p = -1;
			}
			else if (this.Work >= this.TotalWork || TotalWork == 0)
			{
				p = 1;
			}
			else
			{
				p = (double)Work / TotalWork;
				p = p > 1 ? 1 : p;
			}
			GetProgress().Progress = p;
		}

		/// <summary>
		/// {@inheritDoc}
		/// </summary>
		public void Worked(long work)
		{
			// we and external work
			this.Work += work;
		}

		/// <summary>
		/// Registers the work of a sub-task to this task.
		/// </summary>
		/// <param name="progress">
		/// The progress of the sub-task.
		/// </param>
		/// <param name="work">
		/// The units of computation of this task, that are assigned to the sub-task.
		/// </param>
		/// <param name="old">
		/// The units of computation, that were registered so far.
		/// </param>
		/// <returns>
		/// The units of computation, that are registered now.
		/// </returns>
		private long HandleSubTaskBadged(double progress, long work, long old)
        {
            // Both counts are limited to the long range.
            ArgumentChecker.CheckRange(old, 0, long.MaxValue, nameof(old));
            ArgumentChecker.CheckRange(work, 0, long.MaxValue, nameof(work));
            ArgumentChecker.CheckTrue(0 <= progress && progress <= 1, nameof(progress));
            // The sub-task's share is rounded down, e.g. progress 0.25 of a 10 unit share gives 2.
            long oldBudged = (long)(progress * work);
            // The previously credited share is taken out and the new one added, so repeated
            // reports replace rather than add up; the result is never below zero.
            this.Work = Math.Max(0, Work - old + oldBudged);
            return oldBudged;
        }

        /// <summary>
        /// Gets or sets the size of the result of the task.
        /// </summary>
        public long Size
        {
			get
			{
				return this.TaskInfo.Size;
			} 
			set
			{
				this.TaskInfo.Size = value;
			}
		}

        /// <summary>
        /// Creates a new progress monitor by the specified parent unit of work.
        /// </summary>
        /// <param name="work">
        /// The amount of parent units of work.
        /// </param>
        /// <returns>
        /// A new progress monitor.
        /// </returns>
        public IProgressMonitor CreateProgressMonitor(long work = -1)
        {
			// The monitor's share is fixed here from what remains now; later work on this task
			// does not change it.
			long c = Work;
			if (work < 0)
			{
				work = TotalWork - c;
			}
			else if (TotalWork - c < work)
			{
				work = TotalWork - c;
			}
			DefaultProgressMonitor m = new DefaultProgressMonitor();
			Dictionary<string, bool> keys = new Dictionary<string, bool>();
			// state, so that we can skip keys, we won't need anymore ...
			bool state = true;
			// temp. variable in order to accumulate the processed state
			long old = 0;
			// subscribe to the event handler
			m.UpdateProgress += (progress, t, sender) =>
			{
				// A negative progress means unknown, and then no work is credited.
				if (progress >= 0 && work >= 0)
				{
					old = HandleSubTaskBadged(progress, work, old);
				}
				// save requesting arguments
				lock (keys)
				{
					// perform request
					for (IProgressMonitorTask? i = t; i != null; i = i.Parent)
					{
						foreach (string n in i.ArgumentNames)
						{
							// Keys are qualified by the monitor task id so equally named arguments
							// of nested tasks do not overwrite each other.
							string k = i.ID + "::" + n;
							if (keys.ContainsKey(k))
							{
								keys[k] = state;
							}
							else
							{
								keys.Add(k, state);
							}
							// set task's argument name
							this[k] = i[n];
						}
					}
					// Each update marks seen keys with the current flag; keys still holding the
					// old flag were not reported this time and are removed.
					foreach (string k in keys.Keys.ToArray())
					{
						if (keys[k] != state)
						{
							this.RemoveArgument(k);
							keys.Remove(k);
						}
					}
					// Flipping the flag instead of clearing the map marks the next round without
					// touching each entry.
					state = !state;
				}
			};
			return m;
		}

		/// <summary>
		/// Records a new sub-task for the remaining units of computation of this task.
		/// </summary>
		IWorkTask IWorkTaskRecorder.RecordTask(string taskId,
			string? argName1, object? argValue1,
			string? argName2, object? argValue2,
			string? argName3, object? argValue3,
			string? argName4, object? argValue4,
			string? argName5, object? argValue5,
			string? argName6, object? argValue6,
			string? argName7, object? argValue7,
			string? argName8, object? argValue8,
			string? argName9, object? argValue9,
			string? argName10, object? argValue10)
		{
			// Both -1 values mean the sub-task takes all remaining work and uses the same units.
			return this.RecordSubTask(taskId, -1, -1,
				argName1, argValue1, argName2, argValue2, argName3, argValue3, argName4, argValue4, argName5, argValue5,
				argName6, argValue6, argName7, argValue7, argName8, argValue8, argName9, argValue9, argName10, argValue10);
		}

		/// <summary>
		/// Records a new sub-task with the specified total units of computation.
		/// </summary>
		IWorkTask IWorkTaskRecorder.RecordTask(string taskId, long totalWork,
			string? argName1, object? argValue1,
			string? argName2, object? argValue2,
			string? argName3, object? argValue3,
			string? argName4, object? argValue4,
			string? argName5, object? argValue5,
			string? argName6, object? argValue6,
			string? argName7, object? argValue7,
			string? argName8, object? argValue8,
			string? argName9, object? argValue9,
			string? argName10, object? argValue10)
		{
			// The sub-task takes all remaining work of this task but counts in its own totalWork
			// units.
			return this.RecordSubTask(taskId, totalWork, -1,
				argName1, argValue1, argName2, argValue2, argName3, argValue3, argName4, argValue4, argName5, argValue5,
				argName6, argValue6, argName7, argValue7, argName8, argValue8, argName9, argValue9, argName10, argValue10);
		}

		/// <summary>
		/// The kind of a progress update.
		/// </summary>
		public enum TaskEvent
		{
			/// <summary>
			/// The codes distinguish a running update from the three final states, which are sent
			/// at most once because the writer is removed with them.
			/// </summary>
			UPDATE = 1,
			COMPLETE = 2,
			CANCELED = 3,
			REVERT = 4,
			// Other spellings used by the listeners.
			PROGESS = UPDATE, WORKED = UPDATE, FINISH = COMPLETE, FINISHED = COMPLETE, CANCEL = CANCELED
		}

		/// <summary>
		/// Writes the state of a task and records its sub-tasks.
		/// </summary>
		public interface IWorkTaskEventListener
		{
			/// <summary>
			/// Determines whether the task was cancelled.
			/// </summary>
			bool CancelRequested { get; }

			/// <summary>
			/// Records a new sub-task of the specified task.
			/// </summary>
			IWorkTask RecordTask(WorkTask parent, long parentTotalWork, string taskId, long totalWork,
				string? argName1, object? argValue1,
				string? argName2, object? argValue2,
				string? argName3, object? argValue3,
				string? argName4, object? argValue4,
				string? argName5, object? argValue5,
				string? argName6, object? argValue6,
				string? argName7, object? argValue7,
				string? argName8, object? argValue8,
				string? argName9, object? argValue9,
				string? argName10, object? argValue10);

			/// <summary>
			/// Reports the progress of the specified task.
			/// </summary>
			void TaskEvent(WorkTask task, WorkTask.TaskEvent code);
		}
    }
}
