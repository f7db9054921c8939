/*
 * Declares recorded work tasks. A recorder starts top-level tasks by id with up to ten name-value
 * arguments, with or without a total work. Each task records subtasks the same way, tracks its
 * total, done and remaining work and its size, and can be finished, canceled or reverted. A task
 * can also hand out an IProgressMonitor to code that reports through that interface.
 */
using System;

namespace GardeNo.Progress {
	/// <summary>Records tasks for later progress reporting.</summary>
	public interface IWorkTaskRecorder {
		bool CancelRequested { get; }

		/// <summary>
		/// This overload takes no total work, and the next one takes it as its second parameter.
		/// </summary>
		IWorkTask RecordTask(string taskId,
						 string argName1 = null, object argValue1 = null,
						 string argName2 = null, object argValue2 = null,
						 string argName3 = null, object argValue3 = null,
						 string argName4 = null, object argValue4 = null,
						 string argName5 = null, object argValue5 = null,
						 string argName6 = null, object argValue6 = null,
						 string argName7 = null, object argValue7 = null,
						 string argName8 = null, object argValue8 = null,
						 string argName9 = null, object argValue9 = null,
						 string argName10 = null, object argValue10 = null
						);

		IWorkTask RecordTask(string taskId, long totalWork,
						 string argName1 = null, object argValue1 = null,
						 string argName2 = null, object argValue2 = null,
						 string argName3 = null, object argValue3 = null,
						 string argName4 = null, object argValue4 = null,
						 string argName5 = null, object argValue5 = null,
						 string argName6 = null, object argValue6 = null,
						 string argName7 = null, object argValue7 = null,
						 string argName8 = null, object argValue8 = null,
						 string argName9 = null, object argValue9 = null,
						 string argName10 = null, object argValue10 = null
						);
	}

	/// <summary>A recorded work task with sub tasks.</summary>
	public interface IWorkTask : IDisposable, ITaskInfo, IWorkTaskRecorder {
		void Cancel();
		void Finish();
		void Revert();
		long NextSubTaskWork { get; set; }

		/// <summary>
		/// Takes the subtask's totalWork and a separate parentTotalWork that defaults to -1. The
		/// overload below leaves out totalWork.
		/// </summary>
		IWorkTask RecordSubTask(string taskId, long totalWork, long parentTotalWork = -1,
						 string argName1 = null, object argValue1 = null,
						 string argName2 = null, object argValue2 = null,
						 string argName3 = null, object argValue3 = null,
						 string argName4 = null, object argValue4 = null,
						 string argName5 = null, object argValue5 = null,
						 string argName6 = null, object argValue6 = null,
						 string argName7 = null, object argValue7 = null,
						 string argName8 = null, object argValue8 = null,
						 string argName9 = null, object argValue9 = null,
						 string argName10 = null, object argValue10 = null
						);

		IWorkTask RecordSubTask(string taskId, long parentTotalWork = -1,
						 string argName1 = null, object argValue1 = null,
						 string argName2 = null, object argValue2 = null,
						 string argName3 = null, object argValue3 = null,
						 string argName4 = null, object argValue4 = null,
						 string argName5 = null, object argValue5 = null,
						 string argName6 = null, object argValue6 = null,
						 string argName7 = null, object argValue7 = null,
						 string argName8 = null, object argValue8 = null,
						 string argName9 = null, object argValue9 = null,
						 string argName10 = null, object argValue10 = null
						);

		/// <summary>
		/// The new modifier hides ITaskInfo's read-only TotalWork and Size with settable ones, and
		/// it also hides IWorkTaskRecorder's CancelRequested. Calls made through a base interface
		/// bind to the base members, which an implementation provides separately.
		/// </summary>
		new long TotalWork { get; set; }
		new long Size { get; set; }
		long RemainingWork { get; }
		long Work { get; set; }
		void Worked(long work);
		new bool CancelRequested { get; }
		IProgressMonitor CreateProgressMonitor(long work = -1);
	}
}
