using System;
using GardeNo.Utilities;
using System.Collections.Generic;
using GardeNo.Transfer;

namespace GardeNo.Progress {
	/// <summary>For calculating a custom progress value on a certain subtask. For usage with IProgressMonitorTask.CustomCalculateProgressMethod property.</summary>
	public delegate double CalculateProgress(IProgressMonitorTask task, IEnumerable<IProgressMonitorTask> runningSubTasks);

	/// <summary>Notifies about a change of the cancel enabled state.</summary>
	public delegate void CancelEnabledChangedDelegate(bool enableCancel);

	/// <summary>Notifies about an update of the total progress.</summary>
	public delegate void UpdateProgressDelegate(double totalProgress, IProgressMonitorTask currentTask, IProgressMonitor progressMonitor);

	/// <summary>
	/// Monitor for monitoring tasks with a progress. In contrast do the progress monitors
	/// the ITaskInfo the IProgressMonitor allows detailed sub tasks.
	/// Since the workers are capable to work parallel, as well as progress monitoring of
	/// work sub-tasks could run interleaved, the progress is not as simple as in synchronous
	/// usage, where each task is monitored after its end.
	/// Thus the method for monitoring the subtask process returns an interface, which has to
	/// be call to know when the subtask is finished.
	/// Rember: each unfinished task will reserve memory and other ressource until its finished!
	/// </summary>
	public interface IProgressMonitor : IDisposable {
		/// <summary>The task, that is currently active respectively null, no task is active.</summary>
		IProgressMonitorTask CurrentTask { get; }
		/// <summary>true if not all tasks have been finished.</summary>
		bool IsRunning { get; }
		/// <summary>The progress in percent (0 ... 100). If no values are available Double.NaN.</summary>
		double Progress { get; }
		/// <summary>When the monitor process was started.</summary>
		DateTime StartTime { get; }
		/// <summary>When the monitorprocess was finished.</summary>
		DateTime FinishTime { get; }
		/// <summary>The time the monitor process needed.</summary>
		TimeSpan Duration { get; }
		/// <summary>Range of the duration.</summary>
		DateRange DurationRange { get; }
		/// <summary>Estimated remaining time.</summary>
		TimeSpan RemainingTime { get; }
		/// <summary>Estimated finish time.</summary>
		DateTime EstimatedFinishTime { get; }
		/// <summary>true if the current job had to be canceled.</summary>
		bool CancelRequested { get; }
		/// <summary>Enables cancel by the user.</summary>
		bool CancelEnabled { get; set; }

		/// <summary>Start a task monitoring with a certain total value.</summary>
		/// <param name="id">The identifier - message key - for the task, which will be formatted with the argument string, if argname and argvalue were set.</param>
		/// <param name="totalWork">The estimated total work.</param>
		/// <param name="argName1">Argument name, which will be matched with the argument placeholders found in the task id.</param>
		/// <param name="argValue1">Argument value.</param>
		/// <param name="argName2">Argument name, which will be matched with the argument placeholders found in the task id.</param>
		/// <param name="argValue2">Argument value.</param>
		/// <param name="argName3">Argument name, which will be matched with the argument placeholders found in the task id.</param>
		/// <param name="argValue3">Argument value.</param>
		/// <param name="argName4">Argument name, which will be matched with the argument placeholders found in the task id.</param>
		/// <param name="argValue4">Argument value.</param>
		/// <param name="argName5">Argument name, which will be matched with the argument placeholders found in the task id.</param>
		/// <param name="argValue5">Argument value.</param>
		/// <param name="argName6">Argument name, which will be matched with the argument placeholders found in the task id.</param>
		/// <param name="argValue6">Argument value.</param>
		/// <param name="argName7">Argument name, which will be matched with the argument placeholders found in the task id.</param>
		/// <param name="argValue7">Argument value.</param>
		/// <param name="argName8">Argument name, which will be matched with the argument placeholders found in the task id.</param>
		/// <param name="argValue8">Argument value.</param>
		/// <param name="argName9">Argument name, which will be matched with the argument placeholders found in the task id.</param>
		/// <param name="argValue9">Argument value.</param>
		/// <returns>The IProgressMonitorTask interface for monitoring the started task.</returns>
		IProgressMonitorTask StartTask(string id, long totalWork = -1,
						 string argName1 = null, object argValue1 = null,
						 string argName2 = null, object argValue2 = null,
						 string argName3 = null, object argValue3 = null,
						 string argName4 = null, object argValue4 = null,
						 string argName5 = null, object argValue5 = null,
						 string argName6 = null, object argValue6 = null,
						 string argName7 = null, object argValue7 = null,
						 string argName8 = null, object argValue8 = null,
						 string argName9 = null, object argValue9 = null
						);

		/// <summary>Cancel the progress, when a task work had to be canceled.</summary>
		void Cancel();
		/// <summary>Requests a cancel of a running task, which will be processed as soon this is supported by the running task.</summary>
		void RequestCancel();
	}

}
