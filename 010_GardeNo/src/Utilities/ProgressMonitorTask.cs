/*
 * Provides progress and timing helpers: a stopwatch that writes one timed log entry, a tree of
 * progress tasks, a time-and-progress record for a worker, a Win32-to-COM error conversion, a
 * string-resource accessor, and a statistics view with change notification. Stopwatch and
 * ProgressMonitorTask both read their placeholder strings from ProgressResources. Each child task
 * gets its parent as both creator and controller. Progress events and ETA requests therefore climb
 * the chain of IProgressSubTaskController objects up to the root controller. When a child finishes
 * or is canceled, its ParentWork is credited to the parent through Worked.
 * WorkerStateProgressWrapper keeps no tasks; it only accumulates times from the state transitions
 * it is told about.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.Utilities;
using static GardeNo.Utilities.Extensions.ArrayExtension;
using static GardeNo.Utilities.Extensions.StringVariableReplacerExtension;
using GardeNo.Worker;
using GardeNo.Worker.Progress;
using GardeNo.Worker.Statistics;
using Resources = GardeNo.Utilities.ProgressResources;

namespace GardeNo.Utilities
{

	/// <summary>
	/// Measures time from construction or from Restart, and writes one log entry through the
	/// InstanceLogger when Log or Dispose runs. In a using block it logs on leaving, unless Log or
	/// Cancel has already stopped the timer.
	/// </summary>
	internal sealed class Stopwatch : ITimingLogger, IDisposable
	{
		#region Fields

		/// <summary>
		/// Its IsRunning flag is the only thing Dispose checks, so stopping it in Log or Cancel
		/// decides whether disposal writes a second entry.
		/// </summary>
		readonly System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
		readonly InstanceLogger stopwatchInstanceLogger;
		readonly LogLevel logLevel;

		/// <summary>
		/// Text and args can be replaced later by SetMessage or Restart, so they are not readonly.
		/// </summary>
		string text;
		object context;

		/// <summary>
		/// Passed through unchanged to the logger as format arguments; Log only substitutes the
		/// time tokens and never applies these.
		/// </summary>
		object[] args;

		#endregion

		#region Constructors

		internal Stopwatch(InstanceLogger stopwatchInstanceLogger, LogLevel logLevel, string text, params object[] args)
		{
			ArgumentChecker.CheckNotNull(stopwatchInstanceLogger, "stopwatchInstanceLogger");
			this.stopwatchInstanceLogger = stopwatchInstanceLogger;
			this.logLevel = logLevel;
			this.text = text;
			this.args = args;
			stopwatch.Start();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Tokens searched for in the message text; position i here must match position i of the
		/// value array built in Log.
		/// </summary>
		static readonly string[] LogVariables = {Resources.VARIABLE_TIME_ELAPSED, Resources.VARIABLE_TIME_ELAPSED_LONG, Resources.VARIABLE_TIME_START_TIME_SHORT, Resources.VARIABLE_TIME_NOW_SHORT};

		public LogLevel LogLevel
		{
			get
			{
				return logLevel;
			}
		}

		public string Text
		{
			get
			{
				return text;
			}
		}

		public object Context
		{
			get
			{
				return context;
			}
			set
			{
				context = value;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Replaces only the message; the timer keeps running and its elapsed time is kept.
		/// </summary>
		public void SetMessage(string message, params object[] args)
		{
			text = message;
			this.args = args;
		}

		/// <summary>
		/// Reset both stops and zeroes the timer, so Start is needed again; the entry then measures
		/// only the new interval.
		/// </summary>
		public void Restart(string message, params object[] args)
		{
			text = message;
			this.args = args;
			stopwatch.Reset();
			stopwatch.Start();
		}

		/// <summary>
		/// Leaves the timer stopped at zero, so a following Dispose writes nothing; an explicit Log
		/// afterwards still writes an entry with zero elapsed time.
		/// </summary>
		public void Cancel()
		{
			stopwatch.Stop();
			stopwatch.Reset();
		}

		/// <summary>
		/// The 1 counts this public frame; the private overload adds one more for itself before
		/// handing the count to InstanceLogger.Logger.
		/// </summary>
		public void Log()
		{
			Log(1);
		}

		void Log(int instanceLoggerStackTraceSkip)
		{
			// Stopping first freezes the elapsed value used below and clears IsRunning, so a later
			// Dispose does not log the same interval again.
			stopwatch.Stop();
			string formatedText = text;

			TimeSpan timeSpan = stopwatch.Elapsed;
			DateTime now = DateTime.Now;
			// The start time is derived as now minus elapsed. For example, 90 seconds elapsed at
			// 10:05 gives a start time of 10:03 in short time format.
			var timeSpanValues = new[] { StringUtilities.FormatTimeSpan(timeSpan, true), StringUtilities.FormatTimeSpan(timeSpan, true), now.Subtract(timeSpan).ToShortTimeString(), now.ToShortTimeString() };
			bool logVariableUsed = false;
			// Replace, wenn eine Log-Variable enthalten ist
			if (formatedText != null)
			{
				for (int i = 0; i < LogVariables.Length; i++)
				{
					// Ordinal search; each token found is replaced on its own. Text containing
					// only the current-time token gets the current time and no bracket suffix.
					if (formatedText.IndexOf(LogVariables[i], StringComparison.Ordinal) >= 0)
					{
						formatedText = formatedText.Replace(LogVariables[i], timeSpanValues[i]);
						logVariableUsed = true;
					}
				}
				// With no token in the text, the elapsed time is appended, so "Loading" becomes
				// "Loading [<elapsed>]".
				if (!logVariableUsed) formatedText = String.Format("{0} [{1}]", formatedText, timeSpanValues[0]);
			}
			else
			{
				// A null message is logged as the bare elapsed time.
				formatedText = timeSpanValues[0];
			}

			// Ende: Log-Variablen-Ersetzung
			stopwatchInstanceLogger.Logger(logLevel, formatedText, context, instanceLoggerStackTraceSkip + 1, args);
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Logs only while still running, so a stopwatch already logged or canceled is disposed
		/// silently.
		/// </summary>
		public void Dispose()
		{
			if (stopwatch.IsRunning)
			{
				Log(1);
			}
		}

		#endregion
	}



	/// <summary>
	/// A node in a tree of progress tasks. It counts its own work, holds named parameters, and
	/// keeps the child tasks started from it in CurrentTasks. As the children's controller it
	/// receives their events, forwards them to its own controller, and turns each terminated child
	/// into Worked(child.ParentWork).
	/// </summary>
	internal sealed class ProgressMonitorTask : IProgressMonitorTask, IProgressSubTaskController
	{
		/// <summary>
		/// Copies the child array under the lock and disposes each child outside it; this task's
		/// own state and work are not changed here.
		/// </summary>
		public void Dispose()
		{
			IProgressMonitorTask[] subTasks;
			lock (this) subTasks = CurrentTasks;
			if (subTasks != null)
				foreach (var subTask in subTasks) subTask.Dispose();
		}

		#region Fields

		/// <summary>
		/// Shared empty array, so the progress calculation never receives a null child list.
		/// </summary>
		static readonly IProgressMonitorTask[] emptyProgressMonitorTasks = new IProgressMonitorTask[0];

		readonly string taskId;
		readonly DateTime startTime;
		/// <summary>
		/// Starts at MaxValue. While the task runs, it caches the last estimate from
		/// EstimatedFinishTime; Finish and Cancel overwrite it with the real end time.
		/// </summary>
		DateTime finishTime = DateTime.MaxValue;
		readonly IProgressMonitorTask creator;
		readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
		/// <summary>
		/// Work credited to the parent when this task terminates; -1 or 0 means nothing is
		/// credited.
		/// </summary>
		readonly long finalParentWork;

		long totalWork = ProgressMonitorConstants.UNKNOWN_WORK;
		/// <summary>
		/// Receives this task's events and ETA requests; for a child started through
		/// StartTaskInternal this is the parent task itself.
		/// </summary>
		readonly IProgressSubTaskController progressSubTaskController;

		ProgressMonitorTaskState state;
		bool cancelRequested;
		long worked;
		/// <summary>
		/// Default parent share for children started without an explicit share; set only through
		/// SubtaskWork, which rejects negatives.
		/// </summary>
		long subtaskWork;

		/// <summary>
		/// Replaced as a whole under the lock rather than changed in place, so a reference copied
		/// under the lock can be iterated after releasing it.
		/// </summary>
		IProgressMonitorTask[] CurrentTasks;
		CalculateProgress calculateProgress = null;

		#endregion

		#region Konstruktoren

		/// <summary>
		/// Negative totals become UNKNOWN_WORK and negative parent shares become -1, so later code
		/// only has to test for these two markers.
		/// </summary>
		internal ProgressMonitorTask(string taskId, long totalWork, long finalParentWork, IProgressMonitorTask creator, IProgressSubTaskController progressSubTaskController)
		{
			ArgumentChecker.CheckNotNull(taskId, "taskId");
			ArgumentChecker.CheckNotNull(progressSubTaskController, "progressSubTaskController");

			this.taskId = taskId;
			startTime = DateTime.Now;

			this.totalWork = totalWork < 0 ? ProgressMonitorConstants.UNKNOWN_WORK : totalWork;
			this.finalParentWork = finalParentWork < 0 ? -1 : finalParentWork;

			state = ProgressMonitorTaskState.Started;

			this.creator = creator;
			this.progressSubTaskController = progressSubTaskController;
		}

		#endregion

		#region IProgressMonitorTask-Members

		/// <summary>
		/// Returns the deepest task that is still unambiguous. With no children or several parallel
		/// children this task is returned; a task that is no longer running returns null.
		/// </summary>
		public IProgressMonitorTask CurrentTask
		{
			get
			{
				lock (this)
				{
					// Wenn laufend...
					if (state == ProgressMonitorTaskState.Initial || state == ProgressMonitorTaskState.Running)
					{
						if (CurrentTasks == null || CurrentTasks.Length < 1)
						{
							return this; // diese Task ist die aktuelle Task
						}
						else if (CurrentTasks.Length > 1)
						{
							return this; // es gibt mehrere parallele Subtasks, anstatt also eine mehr oder weniger willkürliche Task zu liefern geben wir die aktuelle Haupttask zurück
						}
						else
						{
							// With exactly one child, the search goes one level down. For root → A
							// → B where B has no children, the root returns B.
							return CurrentTasks[0].CurrentTask; // geht eine Eben tiefer.
						}
					}
					else
					{ // nicht laufend...
						return null; // Nicht mehr in Bearbeitung
					}
				} // END: lock(this)
			} // END: get
		}

		/// <summary>
		/// True if this task was asked to cancel or if the controller chain reports a request, so a
		/// request on an ancestor reaches every descendant.
		/// </summary>
		public bool CancelRequested
		{
			get
			{
				return cancelRequested || progressSubTaskController.CancelRequested;
			}
		}

		/// <summary>
		/// Not stored here; reads and writes go up the controller chain.
		/// </summary>
		public bool CancelEnabled
		{
			get
			{
				return progressSubTaskController.CancelEnabled;
			}
			set
			{
				progressSubTaskController.CancelEnabled = value;
			}
		}

		/// <summary>
		/// Sequential start: refused once any child is registered, so a task never mixes this call
		/// with parallel children.
		/// </summary>
		public IProgressMonitorTask StartTask(string creatorId, long totalWork = -1, long subtaskWork = -1, string parameter1 = null, object arg1 = null, string parameter2 = null, object arg2 = null, string parameter3 = null, object arg3 = null, string parameter4 = null, object arg4 = null, string parameter5 = null, object arg5 = null, string parameter6 = null, object arg6 = null, string parameter7 = null, object arg7 = null, string parameter8 = null, object arg8 = null, string parameter9 = null, object arg9 = null)
		{
			lock (this)
			{
				if (CurrentTasks != null && CurrentTasks.Length != 0)
					throw new ArgumentException(@"An IProgressMonitorTask cannot use StartTask(string, long, long, parameter, value, ...), if there are already some parallel running CurrentTasks. Use StartTaskParallel!");
			}

			return StartTaskInternal(creatorId, totalWork, subtaskWork, parameter1, arg1, parameter2, arg2, parameter3, arg3, parameter4, arg4, parameter5, arg5, parameter6, arg6, parameter7, arg7, parameter8, arg8, parameter9, arg9);
		}

		/// <summary>
		/// No check; each call appends another child to CurrentTasks.
		/// </summary>
		public IProgressMonitorTask StartTaskParallel(string creatorId, long totalWork = -1, long subtaskWork = -1, string parameter1 = null, object arg1 = null, string parameter2 = null, object arg2 = null, string parameter3 = null, object arg3 = null, string parameter4 = null, object arg4 = null, string parameter5 = null, object arg5 = null, string parameter6 = null, object arg6 = null, string parameter7 = null, object arg7 = null, string parameter8 = null, object arg8 = null, string parameter9 = null, object arg9 = null)
		{
			return StartTaskInternal(creatorId, totalWork, subtaskWork, parameter1, arg1, parameter2, arg2, parameter3, arg3, parameter4, arg4, parameter5, arg5, parameter6, arg6, parameter7, arg7, parameter8, arg8, parameter9, arg9);
		}

		public IProgressMonitorTask StartTask(string creatorId, long currentWork = -1, string parameter1 = null, object arg1 = null, string parameter2 = null, object arg2 = null, string parameter3 = null, object arg3 = null, string parameter4 = null, object arg4 = null, string parameter5 = null, object arg5 = null, string parameter6 = null, object arg6 = null, string parameter7 = null, object arg7 = null, string parameter8 = null, object arg8 = null, string parameter9 = null, object arg9 = null)
		{
			return StartTaskInternal(creatorId, subtaskWork, currentWork, parameter1, arg1, parameter2, arg2, parameter3, arg3, parameter4, arg4, parameter5, arg5, parameter6, arg6, parameter7, arg7, parameter8, arg8, parameter9, arg9);
		}

		/// <summary>
		/// A negative subtaskWork falls back to this task's SubtaskWork field; the value becomes
		/// the child's ParentWork, and totalWork becomes the child's TotalWork.
		/// </summary>
		IProgressMonitorTask StartTaskInternal(string creatorId, long subtaskWork, long totalWork, string parameter1, object arg1, string parameter2, object arg2, string parameter3, object arg3, string parameter4, object arg4, string parameter5, object arg5, string parameter6, object arg6, string parameter7, object arg7, string parameter8, object arg8, string parameter9, object arg9)
		{
			if (subtaskWork < 0) subtaskWork = this.subtaskWork;
			ProgressMonitorTask task = new ProgressMonitorTask(creatorId, totalWork, subtaskWork, this, this);

			// If this task no longer runs, the child is returned unregistered, with no parameters
			// and no event, so its progress never reaches this task.
			if (!IsRunning) return task;

			// Null names are skipped. Each assignment fires an event to this task, which drops it
			// because the child is not yet in CurrentTasks.
			if (parameter1 != null) task[parameter1] = arg1;
			if (parameter2 != null) task[parameter2] = arg2;
			if (parameter3 != null) task[parameter3] = arg3;
			if (parameter4 != null) task[parameter4] = arg4;
			if (parameter5 != null) task[parameter5] = arg5;
			if (parameter6 != null) task[parameter6] = arg6;
			if (parameter7 != null) task[parameter7] = arg7;
			if (parameter8 != null) task[parameter8] = arg8;
			if (parameter9 != null) task[parameter9] = arg9;

			lock (this)
			{
				if (CurrentTasks == null || CurrentTasks.Length < 1)
				{
					CurrentTasks = new ProgressMonitorTask[] { task };
				}
				else
				{
					CurrentTasks = CurrentTasks.Add(task);
				}
			} // END: lock(this)
			// Fired only after registration, so this task's controller method accepts the event
			// and forwards it upward.
			task.FireProgressChanged();

			return task;
		}

		#endregion

		#region IProgressMonitorTask-Members

		#region ID

		public string ID
		{
			get
			{
				return taskId;
			}
		}

		#endregion
		#region State

		public ProgressMonitorTaskState State
		{
			get
			{
				return state;
			}
		}

		/// <summary>
		/// Throws IllegalStateException unless the current state is one of the given states.
		/// </summary>
		void ValidateState(ProgressMonitorTaskState[] states)
		{
			if (!states.Contains(state))
				throw new IllegalStateException(string.Format("This method is only allowed on tasks with state {0}, but the current state is {1}!", states.ToString(", ", null, null), state));
		}

		/// <summary>
		/// Opposite check: throws if the current state is one of the given states.
		/// </summary>
		void ValidateStateRevert(ProgressMonitorTaskState[] states)
		{
			if (states.Contains(state))
				throw new IllegalStateException(string.Format("This method is not allowed on tasks with state {0}!", state));
		}

		#endregion

		#region || IsCurrent

		/// <summary>
		/// Same decision as CurrentTask, reduced to whether this task would return itself: true
		/// without children or with several, false with exactly one, false once terminated.
		/// </summary>
		public bool IsCurrent
		{
			get
			{
				lock (this)
				{
					// Wenn laufend...
					if (state == ProgressMonitorTaskState.Initial || state == ProgressMonitorTaskState.Running)
					{
						if (CurrentTasks == null || CurrentTasks.Length < 1)
						{
							return true; // diese Task ist die aktuelle Task
						}
						else if (CurrentTasks.Length > 1)
						{
							return true;
						}
						else
						{
							return false;
						}
					}
					else
					{ // nicht laufend...
						return false; // Nicht mehr in Bearbeitung
					}
				} // END: lock(this)
			}
		}
		#endregion
		#region || IsRunning

		public bool IsRunning
		{
			get
			{
				lock (this)
				{
					// Wenn laufend...
					return (state == ProgressMonitorTaskState.Initial || state == ProgressMonitorTaskState.Running);
				} // END: lock(this)
			}
		}
		#endregion
		#region || Parent

		public IProgressMonitorTask Parent
		{
			get
			{
				return creator;
			}
		}
		#endregion
	   
		#region || TaskStackDepth

		/// <summary>
		/// Walks the creator chain on every call: a root is 1, its child 2, and so on.
		/// </summary>
		public int TaskStackDepth
		{
			get
			{
				if (creator != null)
				{
					return creator.TaskStackDepth + 1;
				}
				return 1;
			}
		}

		#endregion
		#region || Parameterwerte

		#region || Indexer

		/// <summary>
		/// The getter uses the dictionary indexer, so an unknown name throws KeyNotFoundException
		/// instead of returning null.
		/// </summary>
		public object this[string name]
		{
			get
			{
				ArgumentChecker.CheckNotNull(name, "name");
				lock (this)
				{
					return this.parameters[name];
				} // END: lock(this)
			}
			set
			{
				ArgumentChecker.CheckNotNull(name, "name");
				lock (this)
				{
					// Assigning null removes the entry, so null is never stored and ArgumentNames
					// lists only parameters with values.
					if (value != null)
					{
						if (this.parameters.ContainsKey(name))
						{
							this.parameters[name] = value;
						}
						else
						{
							this.parameters.Add(name, value);
						}
					}
					else
					{
						this.parameters.Remove(name);
					}
				} // END: lock(this)
				// Fired outside the lock so listeners can read this task without contending for
				// it.
				FireProgressChanged();
			}
		}

		#endregion

		public string[] ArgumentNames
		{
			get
			{
				lock (this)
					return parameters.Keys.ToArray();
			}
		}

		#region || FormatMessage(string format)

		/// <summary>
		/// Ersetzt die gültigen Parameter-Referenzen in einem Format-String
		/// und gibt diese zurück
		/// </summary>
		/// <param name="format">Formatforderung</param>
		public string FormatMessage(string format)
		{
			// The placeholder delimiters, separator and escape come from ProgressResources; each
			// variable found is resolved by the provider below.
			return format.ReplaceVariables(
					Resources.VARIABLE_ARGUMENT_OPEN, // open
					Resources.VARIABLE_ARGUMENT_CLOSE,    // close
					Resources.VARIABLE_ARGUMENT_SEPARATOR,      // sep
					Resources.VARIABLE_ARGUMENT_ESCAPE,  // esc
					FormatMessageReplaceProvider);
		}

		string FormatMessageReplaceProvider(StringVariable stringVariable, IStringReplacementController controller)
		{
			if (parameters.ContainsKey(stringVariable.Name))
			{
				// For a known parameter, the variable's extension becomes the format specifier for
				// index 0. For example, extension D5 with value 42 yields 00042.
				return string.Format("{0" + (stringVariable.Extension == null ? string.Empty : Resources.VARIABLE_ARGUMENT_SEPARATOR + stringVariable.Extension) + Resources.VARIABLE_ARGUMENT_CLOSE, parameters[stringVariable.Name]);
			}
			// Names that are not parameters are left as the variable's ReplaceString.
			return stringVariable.ReplaceString;
		}

		#endregion

		#endregion

		#region || TotalWork

		public long TotalWork
		{
			get
			{
				return totalWork;
			}
			set
			{
				// Negative values become UNKNOWN_WORK; any change fires an event so displays
				// recompute Progress.
				if (value < 0) totalWork = ProgressMonitorConstants.UNKNOWN_WORK;
				else totalWork = value;
				FireProgressChanged();
			}
		}
		#endregion
		#region || ParentWork

		public long ParentWork
		{
			get
			{
				return finalParentWork;
			}
		}
		#endregion
		#region || SubWork

		public long SubtaskWork
		{
			get
			{
				return subtaskWork;
			}
			set
			{
				// Only 0 to long.MaxValue is accepted; the -1 fallback in StartTaskInternal relies
				// on this field never being negative.
				ArgumentChecker.CheckRange(value, 0, long.MaxValue, "SubtaskWork");
				subtaskWork = value;
			}
		}
		#endregion
		#region || CurrentWork

		/// <summary>
		/// Terminated tasks report TotalWork; running tasks report worked, capped at a known total.
		/// </summary>
		public long CurrentWork
		{
			get
			{
				switch (state)
				{
					case ProgressMonitorTaskState.Finished:
					case ProgressMonitorTaskState.Canceled:
						return TotalWork;
					default:
						if (totalWork != ProgressMonitorConstants.UNKNOWN_WORK)
						{
							if (worked >= totalWork)
							{
								return totalWork;
							}
							return worked;
						}
						return worked;
				} // END: switch(state)
			}
		}
		#endregion
		#region || IsTotalWorkTerminated

		/// <summary>
		/// True once a real total is known.
		/// </summary>
		public bool IsTotalWorkTerminated
		{
			get { return !(totalWork == ProgressMonitorConstants.UNKNOWN_WORK); }
		}
		#endregion
		#region || Progress

		/// <summary>
		/// Returns -1.0 for unknown total and 1.0 once worked reaches the total; otherwise the
		/// calculation result, capped at 1.0.
		/// </summary>
		public double Progress
		{
			get
			{
				lock (this)
				{
					if (totalWork == ProgressMonitorConstants.UNKNOWN_WORK)
					{
						return -1.0;
					}
					// Also covers a total of 0: worked 0 ≥ 0 returns 1.0 before any division by
					// zero.
					if (worked >= totalWork)
					{
						return 1.0;
					}
					else
					{
						// A custom delegate replaces the default entirely; it runs under this
						// task's lock with the current child list.
						var progress = calculateProgress ?? DefaultCalculateProgress;
						var result = progress(this, CurrentTasks ?? emptyProgressMonitorTasks);
						return result > 1.0d ? 1.0d : result;
					}
				} // END: lock(this)
			} // END: get
		}

		public CalculateProgress CustomCalculateProgressMethod
		{
			get { return calculateProgress; }
			set { calculateProgress = value; }
		}

		/// <summary>
		/// Own work plus each child's progress weighted by its share. Total 100, own work 40, one
		/// child with ParentWork 50 at 0.5 gives 0.4 + 0.5 × 0.5 = 0.65. When that child
		/// terminates, Worked(50) moves its share from the child term into own work.
		/// </summary>
		public static double DefaultCalculateProgress(IProgressMonitorTask itask, IEnumerable<IProgressMonitorTask> currentTasks)
		{
			double total = itask.TotalWork;
			double progress = itask.CurrentWork / total;

			foreach (IProgressMonitorTask ptask in currentTasks)
			{
				// Children without a positive ParentWork add nothing, whatever their own progress.
				double subWorkPercent = ptask.ParentWork <= 0
												? 0.0d
												: ptask.ParentWork / total;
				progress += ptask.Progress * subWorkPercent;
			}
			return progress;
		}

		#endregion
		#region || Gesamt-/Restzeiten etc

		public DateTime StartTime
		{
			get
			{
				return startTime;
			}
		}

		/// <summary>
		/// MaxValue while running, because the field then holds only the cached ETA.
		/// </summary>
		public DateTime FinishTime
		{
			get
			{
				lock (this)
				{
					if (state == ProgressMonitorTaskState.Initial || state == ProgressMonitorTaskState.Running)
					{
						return DateTime.MaxValue;
					}
					return finishTime;
				} // END: lock(this)
			}
		}

		/// <summary>
		/// Running tasks measure up to now; terminated tasks measure up to their recorded end.
		/// </summary>
		public TimeSpan Duration
		{
			get
			{
				lock (this)
				{
					if (state == ProgressMonitorTaskState.Initial || state == ProgressMonitorTaskState.Running)
					{
						return DateTime.Now.Subtract(startTime);
					}
					else
					{
						return finishTime.Subtract(startTime);
					}
				} // END: lock(this)
			}
		}

		public DateRange DurationRange
		{
			get
			{
				return new DateRange(StartTime, Duration);
			}
		}

		/// <summary>
		/// An unknown ETA is reported as TimeSpan.MaxValue; terminated tasks report zero.
		/// </summary>
		public TimeSpan RemainingTime
		{
			get
			{
				lock (this)
				{
					if (state == ProgressMonitorTaskState.Initial || state == ProgressMonitorTaskState.Running)
					{
						var estimatedFinishTime = EstimatedFinishTime;
						if (estimatedFinishTime.Equals(DateTime.MaxValue))
						{
							return TimeSpan.MaxValue;
						}
						return estimatedFinishTime.Subtract(DateTime.Now);
					}
					else
					{
						return TimeSpan.Zero;
					}
				} // END: lock(this)
			}
		}

		/// <summary>
		/// The old ETA is read and the new one stored under separate locks, and the controller is
		/// called outside the lock. Once terminated, the real finish time is returned.
		/// </summary>
		public DateTime EstimatedFinishTime
		{
			get
			{
				if (state == ProgressMonitorTaskState.Initial || state == ProgressMonitorTaskState.Running)
				{
					if (TotalWork == ProgressMonitorConstants.UNKNOWN_WORK) return DateTime.MaxValue;
					DateTime oldETA;
					lock (this) oldETA = finishTime;
					var result = progressSubTaskController.JumpAndFilterNewEstimatedFinishTime(this, oldETA);
					lock (this) finishTime = result;
					return result;
				}
				else
				{ // finished...
					return finishTime;
				}
			}
		}

		/// <summary>
		/// Zero is accepted and only fires an event. The first call moves the state to Running.
		/// </summary>
		public void Worked(long amount)
		{
			if (amount < 0)
				throw new ArgumentException(string.Format("Die Arbeit {0} ist größer 0", amount));
			lock (this)
			{
				// Work arriving after Finish or Cancel is ignored, so late children cannot push a
				// terminated task further.
				if (state != ProgressMonitorTaskState.Initial && state != ProgressMonitorTaskState.Running)
					return;

				state = ProgressMonitorTaskState.Running;

				worked += amount;
				// Clamped at a known total: total 100, worked 90, Worked(20) leaves 100.
				if (totalWork != ProgressMonitorConstants.UNKNOWN_WORK && worked > totalWork)
				{
					worked = totalWork;
				}
			}
			FireProgressChanged();
		}

		/// <summary>
		/// Setze Arbeit auf Fertig. Alle Unter-Tasks werden beim gleichen Maximalwert beendet.
		/// </summary>
		public void Finish()
		{
			// Children are finished first, outside the lock. Each child's event reaches this task
			// while it is still running, which removes the child and credits its ParentWork.
			IProgressMonitorTask[] myCurrentTask;
			lock (this)
			{
				if (state == ProgressMonitorTaskState.Finished || state == ProgressMonitorTaskState.Canceled)
					return;
				myCurrentTask = CurrentTasks;
			}
			if (myCurrentTask != null)
				foreach (IProgressMonitorTask task in myCurrentTask)
				{
					task.Finish();
				}
			lock (this)
			{
				// Overwrites whatever the children credited, so a finished task always shows its
				// full total.
				worked = totalWork;

				state = ProgressMonitorTaskState.Finished;
				finishTime = DateTime.Now;
			}
			FireProgressChanged();
		}

		/// <summary>
		/// Setze Arbeit auf Abgebrochen. Alle Unter-Tasks werden beim gleichen Maximalwert beendet.
		/// </summary>
		public void Cancel()
		{
			// Mirrors Finish; children are credited the same way because the controller method
			// treats Canceled like Finished.
			IProgressMonitorTask[] myCurrentTask;
			lock (this)
			{
				if (state == ProgressMonitorTaskState.Canceled || state == ProgressMonitorTaskState.Finished)
					return;
				myCurrentTask = CurrentTasks;
			}
			if (myCurrentTask != null)
				foreach (IProgressMonitorTask task in myCurrentTask)
				{
					task.Cancel();
				}

			lock (this)
			{
				worked = totalWork;

				state = ProgressMonitorTaskState.Canceled;
				finishTime = DateTime.Now;
			}
			FireProgressChanged();
		}

		/// <summary>
		/// Only sets the flag read by CancelRequested; the state stays as it is until Cancel or
		/// Finish runs.
		/// </summary>
		public void RequestCancel()
		{
			lock (this) cancelRequested = true;
		}

		#endregion

		#region ToString

		/// <summary>
		/// Output shape: ID [start time, progress] {name=value,...}.
		/// </summary>
		public override string ToString()
		{
			var builder = new System.Text.StringBuilder();
			builder.Append(ID);
			builder.Append(string.Format(" [{0}, {1}]", StartTime, Progress));
			builder.Append(" {");
			bool first = true;
			foreach (KeyValuePair<string, object> parameter in parameters)
			{
				if (!first)
				{
					builder.Append(',');
				}
				else
				{
					first = false;
				}
				builder.Append(string.Format("{0}={1}", parameter.Key, parameter.Value));
			}
			builder.Append("}");
			return builder.ToString();
		}

		#endregion

		#endregion


		#region IProgressSubTaskController-Members

		#region - FireProgressChanged

		/// <summary>
		/// Own events go to this task's controller, which for a child is the parent's explicit
		/// interface method below.
		/// </summary>
		void FireProgressChanged()
		{
			progressSubTaskController.FireProgressChanged(this);
		}
		#endregion

		/// <summary>
		/// Filters events from direct children and forwards everything else unchanged.
		/// </summary>
		void IProgressSubTaskController.FireProgressChanged(IProgressMonitorTask task)
		{
			ArgumentChecker.CheckNotNull(task, "task");
			if (task.Parent == this)
			{ // Durch eine Unterklasse wurde ich darüber informiert, das meine Sub-Task terminiert ist.
				lock (this)
				{
					if (state == ProgressMonitorTaskState.Finished || state == ProgressMonitorTaskState.Canceled)
					{
						return;
					}
					// Events from children not yet registered (parameter setting in
					// StartTaskInternal) or already removed are dropped.
					if (CurrentTasks == null || !CurrentTasks.Contains(task))
					{
						return;
					}
				}

				// Forwarded before removal, so listeners see the child's terminal state.
				progressSubTaskController.FireProgressChanged(task);

				if (task.State == ProgressMonitorTaskState.Canceled || task.State == ProgressMonitorTaskState.Finished)
				{
					lock (this)
					{
						CurrentTasks = CurrentTasks.Remove(task);
					} // END: lock(this)

					if (task.ParentWork > 0)
					{
						// Worked fires this task's own event, so returning here avoids a second
						// notification.
						Worked(task.ParentWork);
						return; // Kein FireProgressChanged. Wird schon in Worked() ausgelöst!
					}
				}
			}
			else
			{
				// Events from grandchildren, relayed by a child, have that child as their parent
				// and pass straight through.
				progressSubTaskController.FireProgressChanged(task);
			}
		}

		/// <summary>
		/// Liefert einen gefilterten geschätzten Zeitpunkt, wann diese Task voraussichtlich beendet sein wird.
		/// Die Filterung verstetigt den Wert (hemmt Ausreißer).
		/// </summary>
		/// <param name="task">Task, für die der Zeitpunkt geschätzt wird.</param>
		/// <param name="oldETA">Der zuletzt berechnete ETA.</param>
		DateTime IProgressSubTaskController.JumpAndFilterNewEstimatedFinishTime(IProgressMonitorTask task, DateTime oldETA)
		{
			// Each level delegates upward, so the ETA is always computed by the root controller.
			return progressSubTaskController.JumpAndFilterNewEstimatedFinishTime(task, oldETA);
		}

		#endregion
	} // END: Task Class

	/// <summary>
	/// Holds a progress value and run, pause and total times for a worker. The state is read
	/// through the delegate on every call, and the times accumulate only through SetWorkerState.
	/// </summary>
	internal sealed class WorkerStateProgressWrapper : GardeNo.Worker.Progress.IProgress
	{
		#region Fields

		/// <summary>
		/// Set by the first Init transition after construction or Init(); later Init transitions
		/// keep it.
		/// </summary>
		DateTime startTime;
		/// <summary>
		/// Time of the last state transition; the open interval that RunDuration and PauseDuration
		/// add is measured from here.
		/// </summary>
		DateTime beginSinceOwnTime;

		TimeSpan totalRunTime;
		TimeSpan totalPauseTime;
		TimeSpan totalDuration;

		TimeSpan remainingTime;

		double progress;

		readonly Func<WorkerState> funcGetState;

		#endregion

		#region Constructors

		internal WorkerStateProgressWrapper(Func<WorkerState> funcGetState)
		{
			ArgumentChecker.CheckNotNull(funcGetState, "funcGetState");
			this.funcGetState = funcGetState;
		}

		#endregion

		#region Properties

		public WorkerState GetState()
		{
			return funcGetState();
		}

		#region Progress

		public double Progress
		{
			get
			{
				return progress;
			}
		}

		/// <summary>
		/// Negative and NaN become the unknown marker -1. NaN needs the Equals test because val
		/// &lt; 0.0 is false for NaN, and Equals treats NaN as equal to NaN.
		/// </summary>
		public void SetProgress(double val)
		{
			if (val < 0.0 || double.NaN.Equals(val))
			{
				progress = -1.0;
				return;
			}
			if (val > 1.0)
			{
				progress = 1.0;
				return;
			}
			progress = val;
		}

		#endregion

		#region RemainingDuration

		public TimeSpan RemainingDuration
		{
			get
			{
				return remainingTime;
			}
		}

		public void SetRemainingDuration(TimeSpan remainingTime)
		{
			this.remainingTime = remainingTime;
		}

		#endregion

		#region EstimatedDuration

		/// <summary>
		/// Total 10 minutes with 5 minutes remaining gives 15 minutes; an unknown remaining time
		/// makes the estimate unknown as well.
		/// </summary>
		public TimeSpan EstimatedDuration
		{
			get
			{
				if (GetState().IsTerminated() || Progress >= 1)
				{
					return TotalDuration;
				}
				else
				{
					TimeSpan remainingTime = RemainingDuration;
					if (remainingTime.Equals(TimeSpan.MaxValue))
					{
						return TimeSpan.MaxValue;
					}
					return TotalDuration.Add(remainingTime);
				}
			}
		}

		/// <summary>
		/// Clears only the time fields; progress and remaining time keep their values.
		/// </summary>
		public void Init()
		{
			lock (this)
			{
				startTime = DateTime.MinValue;
				beginSinceOwnTime = DateTime.MinValue;
				totalRunTime = TimeSpan.Zero;
				totalPauseTime = TimeSpan.Zero;
				totalDuration = TimeSpan.Zero;
			} // END: lock(this)
		}

		#endregion

		#region StartTime

		public DateTime StartTime
		{
			get
			{
				return startTime;
			}
		}
		#endregion

		#region FinishTime

		public DateTime FinishTime
		{
			get
			{
				return startTime.Add(EstimatedDuration);
			}
		}
		#endregion

		#region BeginSinceOwnTime

		public DateTime GetBeginSinceOwnTime()
		{
			return beginSinceOwnTime;
		}
		#endregion

		#region RunDuration

		/// <summary>
		/// Adds the still-open interval only while the worker is running.
		/// </summary>
		public TimeSpan RunDuration
		{
			get
			{
				TimeSpan result = totalRunTime;
				if (GetState().IsRunning())
				{
					result = result.Add(DateTime.Now.Subtract(GetBeginSinceOwnTime()));
				}
				return result;
			}
		}

		#endregion

		#region PauseDuration

		/// <summary>
		/// Adds the still-open interval only while the worker is sleeping.
		/// </summary>
		public TimeSpan PauseDuration
		{
			get
			{
				TimeSpan result = totalPauseTime;
				if (GetState().IsSleeping())
				{
					result = result.Add(DateTime.Now.Subtract(GetBeginSinceOwnTime()));
				}
				return result;
			}
		}

		#endregion

		#region TotalDuration

		///<summary>
		/// Die Dauer, die der Prozess im letzten Start bis zum ersten Stop/Fertig/Abgebrochen am Laufen war.
		///</summary>
		public TimeSpan TotalDuration
		{
			// Live from StartTime while active; the value frozen at termination, or zero after
			// Init(), otherwise.
			get
			{
				if (GetState().IsTerminated() || GetState().IsInit())
				{
					return totalDuration;
				}
				return DateTime.Now.Subtract(StartTime);
			}
		}

		#endregion

		#region IsUnkown

		/// <summary>
		/// Progress ist noch in der Bestimmungsphase
		/// </summary>
		public bool IsUnkown
		{
			// Unknown while either progress is negative or the remaining time is MaxValue.
			get
			{
				return (progress < 0 || remainingTime.Equals(TimeSpan.MaxValue));
			}
		}

		#endregion

		#endregion

		#region Public Methods

		#region GetProgressInt

		/// <summary>
		/// Truncates toward zero: progress 0.456 with max 100 gives 45; unknown progress gives 0.
		/// </summary>
		public int GetProgressAsInt(int max)
		{
			if (Progress < 0.0)
			{
				return 0;
			}
			return (int)(Progress * max);
		}

		#endregion

		#region SetWorkerState

		/// <summary>
		/// Each transition closes the interval since the previous one and books its length by the
		/// new state, then starts a new interval at now.
		/// </summary>
		public void SetWorkerState(WorkerState state, DateTime now)
		{
			lock (this)
			{
				DateTime lastTime = beginSinceOwnTime;
				// On the first transition lastTime is MinValue, so this span is huge; only the
				// Init branch, which ignores it, is expected there.
				TimeSpan timeSpan = now.Subtract(lastTime);
				switch (state)
				{
					case WorkerState.Init: // Neuer Process wartet auf Start: Init
						if (startTime == DateTime.MinValue)
						{
							startTime = now;
						}
						beginSinceOwnTime = now; // Zeit unbegrenzt
						break;

					case WorkerState.Running: // Startet die Verarbeitung: Running
						// Entering Running adds the closed interval to the run total.
						totalRunTime = totalRunTime.Add(timeSpan);
						beginSinceOwnTime = now;
						break;

					case WorkerState.Stopped:
					case WorkerState.Paused: // Stopt/Pausiert die Verarbeitung temorär: Stopped/Paused
						// Entering Stopped or Paused adds the closed interval to the pause total.
						totalPauseTime = totalPauseTime.Add(timeSpan);
						beginSinceOwnTime = now;
						break;

					case WorkerState.FinishedSuccessful:
					case WorkerState.FinishedWithErrors:
					case WorkerState.Failed: // Finish: FinishedOk
						// Freezes the total from the first start and clears the interval start, so
						// no open interval is added afterwards.
						totalDuration = now.Subtract(startTime);
						beginSinceOwnTime = DateTime.MinValue;
						break;

					default:
						// Any other state value throws, with the lock released by the lock
						// statement.
						throw new ArgumentOutOfRangeException("state");
				}
			} // END: lock(this)
		}

		#endregion

		#region ToString

		public override string ToString()
		{
			// A "~" marks the duration as an estimate while the worker has not terminated.
			return string.Format("[PR {0} {1},{2}{3},{4},{5}]", Progress, StartTime, EstimatedDuration,
							GetState().IsTerminated() ? string.Empty : "~", TotalDuration,
							PauseDuration);
		}

		#endregion

		#endregion
	} // END: Progress Class

	/// <summary>
	/// Maps Win32 error codes into the HRESULT space.
	/// </summary>
	internal static class Win32ErrorExtension
	{
		/// <summary>
		/// Converts a Win32-Error-Code to a COM-Error-Code.
		/// </summary>
		public static int ToComError(this uint win32Error)
		{
			// http://msdn.microsoft.com/de-de/library/aa914167.aspx
			// A COM error has the format:
			// Precedence, Reserved, FacilityID, ErrorCode
			//  31           30        16          15-0
			if ((int)win32Error <= 0) return (int)win32Error;
			// Keeps the low 16 bits and sets the severity bit and facility 7, so error 2 becomes
			// 0x80070002. Values that are zero or negative as int, such as existing HRESULTs, are
			// returned unchanged.
			return ((int)win32Error & 0xffff) | unchecked((int)0x80070000U);
	   }
	}

	/// <summary>
	/// Typed accessor for the ProgressResources string table embedded in this assembly.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0"), global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	internal sealed class ProgressResources
	{
		static global::System.Resources.ResourceManager resourceMan;

		static global::System.Globalization.CultureInfo resourceCulture;

		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal ProgressResources()
		{
		}

		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				// Created on first use and kept in the static field for all later lookups.
				if ((resourceMan == null))
				{
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GardeNo.Utilities.Properties.ProgressResources", typeof(ProgressResources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		/// <summary>
		/// Left null, lookups use the current UI culture.
		/// </summary>
		internal static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		/// <summary>
		/// Every property performs a fresh ResourceManager lookup by key on each read.
		/// </summary>
		internal static string VARIABLE_TIME_ELAPSED
		{
			get
			{
				return ResourceManager.GetString("VARIABLE_TIME_ELAPSED", resourceCulture);
			}
		}

		internal static string SOLUTION_INFO
		{
			get
			{
				return ResourceManager.GetString("SOLUTION_INFO", resourceCulture);
			}
		}

		internal static string TIME_RUNNING
		{
			get
			{
				return ResourceManager.GetString("TIME_RUNNING", resourceCulture);
			}
		}

		internal static string SOLUTION_INFO_NO_NAME
		{
			get
			{
				return ResourceManager.GetString("SOLUTION_INFO_NO_NAME", resourceCulture);
			}
		}

		internal static string TIME_ESTIMATED
		{
			get
			{
				return ResourceManager.GetString("TIME_ESTIMATED", resourceCulture);
			}
		}

		internal static string VARIABLE_TIME_START_TIME_SHORT
		{
			get
			{
				return ResourceManager.GetString("VARIABLE_TIME_START_TIME_SHORT", resourceCulture);
			}
		}

		internal static string EXCEPTION_INFO_UNKNOWN_RESOURCE
		{
			get
			{
				return ResourceManager.GetString("EXCEPTION_INFO_UNKNOWN_RESOURCE", resourceCulture);
			}
		}

		internal static string EXCEPTION_INFO
		{
			get
			{
				return ResourceManager.GetString("EXCEPTION_INFO", resourceCulture);
			}
		}

		internal static string TIME_PAUSE
		{
			get
			{
				return ResourceManager.GetString("TIME_PAUSE", resourceCulture);
			}
		}

		internal static string VARIABLE_TIME_NOW_SHORT
		{
			get
			{
				return ResourceManager.GetString("VARIABLE_TIME_NOW_SHORT", resourceCulture);
			}
		}

		internal static string VARIABLE_ARGUMENT_SEPARATOR
		{
			get
			{
				return ResourceManager.GetString("VARIABLE_ARGUMENT_SEPARATOR", resourceCulture);
			}
		}

		internal static string WORKER_INFO
		{
			get
			{
				return ResourceManager.GetString("WORKER_INFO", resourceCulture);
			}
		}

		internal static string VARIABLE_ARGUMENT_OPEN
		{
			get
			{
				return ResourceManager.GetString("VARIABLE_ARGUMENT_OPEN", resourceCulture);
			}
		}

		internal static string VARIABLE_ARGUMENT_CLOSE
		{
			get
			{
				return ResourceManager.GetString("VARIABLE_ARGUMENT_CLOSE", resourceCulture);
			}
		}

		internal static string VARIABLE_ARGUMENT_ESCAPE
		{
			get
			{
				return ResourceManager.GetString("VARIABLE_ARGUMENT_ESCAPE", resourceCulture);
			}
		}

		internal static string WORKER_INFO_NO_NAME
		{
			get
			{
				return ResourceManager.GetString("WORKER_INFO_NO_NAME", resourceCulture);
			}
		}

		internal static string VARIABLE_TIME_ELAPSED_LONG
		{
			get
			{
				return ResourceManager.GetString("VARIABLE_TIME_ELAPSED_LONG", resourceCulture);
			}
		}

		internal static string TIME_TOTAL
		{
			get
			{
				return ResourceManager.GetString("TIME_TOTAL", resourceCulture);
			}
		}

		internal static string TIME_REMAINING
		{
			get
			{
				return ResourceManager.GetString("TIME_REMAINING", resourceCulture);
			}
		}
	}

	/// <summary>
	/// Read-only view of the statistics for a fixed set of operation names, with a change event for
	/// data binding.
	/// </summary>
	internal sealed class OperationView : IOperationView, System.ComponentModel.INotifyPropertyChanged
	{
		#region Constructors

		internal OperationView(OperationStatisticsTO statisticTO, params string[] operations)
		{
			ArgumentChecker.CheckNotNull(statisticTO, "statisticTO");
			ArgumentChecker.CheckNotNull(operations, "operations");
			this.statisticTO = statisticTO;
			this.operations = operations;
		}

		#endregion

		#region Fields

		/// <summary>
		/// Backing delegate for PropertyChanged; updated only through the compare-exchange loops
		/// below.
		/// </summary>
		[NonSerialized]
		System.ComponentModel.PropertyChangedEventHandler propertyChanged;

		readonly OperationStatisticsTO statisticTO;
		readonly string[] operations;

		#endregion

		#region Properties
		#region Observation
		#region Change

		/// <summary>
		/// Lock-free add and remove: each attempt is retried until no other thread replaced the
		/// delegate between the read and the exchange.
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				System.ComponentModel.PropertyChangedEventHandler original;
				System.ComponentModel.PropertyChangedEventHandler combined;

				do
				{
					original = propertyChanged;
					combined = (System.ComponentModel.PropertyChangedEventHandler)System.Delegate.Combine(original, value);
				} while (System.Threading.Interlocked.CompareExchange(ref propertyChanged, combined, original) != original);
			}
			remove
			{
				System.ComponentModel.PropertyChangedEventHandler original;
				System.ComponentModel.PropertyChangedEventHandler combined;

				do
				{
					original = propertyChanged;
					combined = (System.ComponentModel.PropertyChangedEventHandler)System.Delegate.Remove(original, value);
				} while (System.Threading.Interlocked.CompareExchange(ref propertyChanged, combined, original) != original);
			}
		}

		/// <summary>Resets the reports changed event</summary>
		protected void ResetChangedEvent()
		{
			// Drops all subscribers at once.
			propertyChanged = null;
		}

		/// <summary>
		/// Throws the reports changed event
		/// </summary>
		protected void FireChanged(string name)
		{
			// A local copy keeps a concurrent unsubscribe from nulling the field between the test
			// and the call.
			System.ComponentModel.PropertyChangedEventHandler eh = propertyChanged;
			if (eh != null)
			{
				eh(this, new System.ComponentModel.PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Only announces changes; the values themselves are read live on each property access.
		/// </summary>
		protected void FireAllOperationStatisticPropertyChanged()
		{
			FireChanged("Operations");
			FireChanged("Count");
			FireChanged("Size");
			FireChanged("Duration");
			FireChanged("AverageDurationPerCount");
			FireChanged("AverageDurationPerSize");
			FireChanged("AverageCountPerSecond");
			FireChanged("AverageSizePerSecond");
		}
		#endregion
		#endregion

		public OperationStatisticsTO Statistics
		{
			get
			{
				return statisticTO;
			}
		}

		public string[] Operations
		{
			get
			{
				return operations;
			}
		}

		/// <summary>
		/// Like the other statistic properties, this queries statisticTO with the stored operation
		/// names on every read; nothing is cached here.
		/// </summary>
		public ulong Count
		{
			get
			{
				return statisticTO.GetCount(operations);
			}
		}

		public ulong ErrorCount
		{
			get
			{
				return statisticTO.GetErrorCount(operations);
			}
		}

		public ulong Size
		{
			get
			{
				return statisticTO.GetSize(operations);
			}
		}

		public TimeSpan Duration
		{
			get
			{
				return statisticTO.GetDuration(operations);
			}
		}

		public TimeSpan AverageDurationPerCount
		{
			get
			{
				return statisticTO.GetAverageDurationPerCount(operations);
			}
		}

		public TimeSpan AverageDurationPerSize
		{
			get
			{
				return statisticTO.GetAverageDurationPerSize(1, operations);
			}
		}

		public double AverageSizePerSecond
		{
			get
			{
				return statisticTO.GetAverageSizePerSecond(operations);
			}
		}

		public double AverageCountPerSecond
		{
			get
			{
				return statisticTO.GetAverageCountPerSecond(operations);
			}
		}

		#endregion

		#region Methods

		public ulong GetAverageSizePerTime(TimeSpan time)
		{
			return statisticTO.GetAverageSizePerTime(time, operations);
		}

		#endregion
	} // END: OperationView Class
}
