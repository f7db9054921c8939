using GardeNo.Transfer;
using GardeNo.Worker.Progress;

namespace GardeNo.Progress {
	/// <summary>
	/// Supertype of IWorkTask and IProgressMonitorTask, which is capable to take all properties
	/// of the sub tasks to record their structure.
	/// </summary>
	public interface ITaskInfo {
		/// <summary>The task id as template, e.g. allows placeholders for arguments.</summary>
		string TaskId { get; }
		/// <summary>The progress as calculated for this task before.</summary>
		IProgress Progress { get; }
		/// <summary>The total amount of work, that the task required.</summary>
		long TotalWork { get; }
		/// <summary>The size in bytes, of the data, that will be read, written or processed.</summary>
		long Size { get; }
		/// <summary>Give access to the arguments of the task, that can be parsed by the
		/// consuming program to provide a useful progress bar.</summary>
		object this[string argumentName] { get; set; }
	}
}
