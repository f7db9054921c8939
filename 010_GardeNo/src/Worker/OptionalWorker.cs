using System;
using System.Linq;
using GardeNo.States;
using GardeNo.Utilities;
using GardeNo.Worker.Error;

namespace GardeNo.Worker
{
	/// <summary>
	/// Runs low-priority child workers while sibling workers under an asynchronous parent are still
	/// active. It finishes once every non-optional sibling has terminated.
	/// </summary>
	public class OptionalWorker : AbstractManagerWorker<IWorker>
	{
		/// <summary>
		/// Upper bound for each wait, so termination is re-checked even when no trigger fires.
		/// </summary>
		private readonly static TimeSpan waitTimeout = TimeSpan.FromSeconds(10);
		private readonly Trigger optionalWorkTrigger = new Trigger();
		private readonly MutableConditionalBooleanState switchConditionalBooleanState = new MutableConditionalBooleanState(false);
		private readonly ANDConditionalBooleanState executionConditionalBooleanState;


		public OptionalWorker(String name=null) : base(name)
		{
			// ExecutingOptionalWork is true only while a child is being run and this worker is
			// Running, Paused or Stopped.
			this.executionConditionalBooleanState = ANDConditionalBooleanState.Create(this.switchConditionalBooleanState,
																					  new StateValueCompareBooleanState<WorkerState>(this.State, WorkerState.Running, WorkerState.Paused, WorkerState.Stopped));
			this.executionConditionalBooleanState.Reason = "Is special (low prior) worker running.";
		}

		public IConditionalBooleanState ExecutingOptionalWork
		{
			get
			{
				return this.executionConditionalBooleanState;
			}
		}

		public Boolean HasOptionalWork
		{
			get
			{
				return this.Workers.Any(e => !e.WorkerState.IsTerminated());
			}
		}

		public void StartOptionalWork(IWorker worker)
		{
			// Index -1 appends the worker. Firing the trigger wakes Work out of its wait so the
			// new worker is picked up.
			Set(-1, worker, null);
			this.optionalWorkTrigger.Fire(null);
		}

		private void OtherWorkerStateChanged(IState<WorkerState> other)
		{
			switch (other.Value)
			{
				case WorkerState.Stopped:
				case WorkerState.Failed:
				case WorkerState.Finished:
					// something has changed, notify this worker.
					this.optionalWorkTrigger.Fire(null);
					break;
			}
		}

		private Boolean OtherWorkersTerminated
		{
			get
			{
				var parentWorker = Parent as IManagerWorker;
				// Without an asynchronous parent, no siblings run alongside, so there is nothing
				// to wait for.
				if (parentWorker != null && parentWorker.ExecutesChildsAsynchonously)
				{
					for (Int32 i = 0; i < parentWorker.CountWorkers(); i++)
					{
						var currentWorker = parentWorker.GetWorker(i);
						if (currentWorker!=this 
						 && !(currentWorker is OptionalWorker)
						 && !currentWorker.WorkerState.IsTerminated())
						{
							return false;
						}
					}
					return true;
				}

				return true;
			}
		}

		#region AbstractManagerWorker

		protected override void Initialize()
		{
			this.switchConditionalBooleanState.SetValue(false);

			// register for state change events of all other workers
			var parentWorker = Parent as IManagerWorker;
			if (parentWorker != null && parentWorker.ExecutesChildsAsynchonously)
			{
				for (Int32 i = 0; i < parentWorker.CountWorkers(); i++)
				{
					var currentWorker = parentWorker.GetWorker(i);
					if (currentWorker != this)
					{
						// Remove any earlier subscription first, so repeated Initialize calls keep
						// a single handler per sibling.
						currentWorker.State.StateChanged -= OtherWorkerStateChanged;
						currentWorker.State.StateChanged += OtherWorkerStateChanged;
					}
				}
			}
		}

		protected override Boolean Work()
		{
			do
			{
				if (this.CheckIsStopRequested(false, false))
				{
					return false;
				}
				for (Int32 i = 0; i < this.CountWorkers(); i++)
				{
					var worker = this.Workers[i];
					// Stopped children are restarted as well, so optional work interrupted earlier
					// is resumed on the next pass.
					if (worker.WorkerState.IsInState(WorkerState.Init, WorkerState.Stopped))
					{
						// if a new-initiated or
						// a stopped (by an unoptimized optional worker) worker exist:
						// Activate the worker.
						this.switchConditionalBooleanState.SetValue(true);
						try
						{
							// A child returning false fails this worker. An exception thrown by
							// the child is swallowed and the loop moves on to the next child.
							if (!worker.Run(true))
							{
								return false;
							}
							if (this.CheckIsStopRequested(false, false))
							{
								return false;
							}
						}
						catch
						{
							// ignore exception.
						}
					}
				}
				// no active optional worker found
				// pause until some other worker is stopped, failed or all are finished, or
				// to wait anew for newly to be responsible for work.
				this.switchConditionalBooleanState.SetValue(false);
				// Checked before waiting so no wait happens once all siblings are done. The loop
				// condition checks again after the wait.
				if (!OtherWorkersTerminated)
				{
					this.optionalWorkTrigger.WaitForTrigger(true, waitTimeout);
				}
			} while (!OtherWorkersTerminated);
			return true;
		}

		protected override void Finalize(Boolean failed)
		{
			// unregister from state change events of all other workers
			var parentWorker = Parent as IManagerWorker;
			if (parentWorker != null)
			{
				for (Int32 i = 0; i < parentWorker.CountWorkers(); i++)
				{
					var currentWorker = parentWorker.GetWorker(i);
					if (currentWorker != this)
					{
						currentWorker.State.StateChanged -= OtherWorkerStateChanged;
					}
				}
			}
		}

		#endregion
	}
}
