using System;

namespace GardeNo.Progress {
	/// <summary>
	/// Callback of a progress monitor task to whoever started it (the monitor or the parent task):
	/// progress changes, finish-time estimates and cancel state.
	/// </summary>
	public interface IProgressSubTaskController {
		bool CancelRequested { get; }
		bool CancelEnabled { get; set; }
		void FireProgressChanged(IProgressMonitorTask task);
		DateTime JumpAndFilterNewEstimatedFinishTime(IProgressMonitorTask task, DateTime oldETA);
	}
}
