using System;
using GardeNo.Utilities;
using GardeNo.Worker.Error;

namespace GardeNo.Worker
{
	/*
	 * 							Previous worker termination state
	 *	State of this
	 *	worker							Finished			Failed
	 *	----------------------------------------------------------------------------
	 *
	 *	Run true,			[executeNormal]						[executeFailed]
	 *	finished false
	 *
	 *	Run true,			[passState]							[passState]
	 *	finished true
	 *
	 *	Run false,			[skipToTerminatedState]				[skipToTerminatedState]
	 *	finished false
	 *
	 *	Run false,			[passState]							[passState]
	 *	finished true
	 *
	 */

	public class ParentSettings
	{
		/// <summary>
		/// Skip leaves the worker unrun, Execute runs it, and Transparent is a third mode the
		/// caller may choose.
		/// </summary>
		public enum WorkerExecutionMode
		{
			Skip,
			Execute,
			Transparent,
			// Other spellings used by callers.
			Regular = Execute, None = Skip, Final = Transparent, ON_FINISH = Execute, UNDEFINED = Skip
		}

		internal ParentSettings(IWorker parent, String role = null)
		{
			ArgumentChecker.CheckNotNull(parent);
			this.parent = parent;
			this.role = role;
			// -1 means the worker has not been placed at a position in a parent yet.
			this.SetWorkerIndex(-1);
			this.ExecuteOnFinishedPrevious = WorkerExecutionMode.Execute;
			// error has been full handled - do not execute any continuation action caused by errors
			this.ExecuteOnFailedPrevious = WorkerExecutionMode.Skip;
		}

		public IWorker Parent
		{
			get
			{
				return this.parent;
			}
		}

		public String Role
		{
			get
			{
				return this.role;
			}
		}

		public Int32 WorkerIndex
		{
			get
			{
				return this.workerIndex;
			}
		}

		internal void SetWorkerIndex(Int32 workerIndex)
		{
			this.workerIndex = workerIndex;
		}

		public WorkerExecutionMode ExecuteOnFinishedPrevious
		{
			get
			{
				return executeOnFinishedPrevious;
			}

			set
			{
				executeOnFinishedPrevious = value;
			}
		}

		public WorkerExecutionMode ExecuteOnFailedPrevious
		{
			get
			{
				return executeOnFailedPrevious;
			}

			set
			{
				executeOnFailedPrevious = value;
			}
		}

		/// <summary>
		/// A Stopped predecessor is treated like a Finished one. Any other state is not a valid
		/// predecessor result and throws.
		/// </summary>
		public WorkerExecutionMode GetExecutionMode(WorkerState previousWorkerState)
		{
			switch (previousWorkerState)
			{
				case WorkerState.Failed:
					return this.ExecuteOnFailedPrevious;
				case WorkerState.Stopped:
				case WorkerState.Finished:
					return this.ExecuteOnFinishedPrevious;
				default:
					throw new IllegalStateException("Illegal execution mode given.");
			}
		}

		private readonly IWorker parent;
		private readonly String role;
		private Int32 workerIndex;
		private WorkerExecutionMode executeOnFinishedPrevious;
		private WorkerExecutionMode executeOnFailedPrevious;
	}
}
