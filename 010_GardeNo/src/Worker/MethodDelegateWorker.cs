/*
 * Runs a fixed list of delegates in order as one worker, passing itself so each delegate can poll
 * for stop requests or use the cancellation token. Work ends at the first delegate that returns
 * false, or early on a stop request. workIndex keeps the position reached, and Initialize resets
 * it. Progress counts one unit per delegate, and each delegate runs inside its own sub-level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Worker
{
	public class MethodDelegateWorker : AbstractSimpleWorker, IDelegateWorker
	{
		public delegate Boolean WorkDelegate(IDelegateWorker worker);

		#region Constructors

		public MethodDelegateWorker(WorkDelegate workAction)
			: this(null, TimeSpan.FromSeconds(1), new WorkDelegate[] { workAction })
		{
		}

		public MethodDelegateWorker(String name, WorkDelegate workAction)
			: this(name, TimeSpan.FromSeconds(1), new WorkDelegate[] { workAction })
		{
		}

		public MethodDelegateWorker(WorkDelegate workAction, TimeSpan typicalDuration)
			: this(null, typicalDuration, new WorkDelegate[] { workAction })
		{
		}

		public MethodDelegateWorker(String name, TimeSpan typicalDuration, IEnumerable<WorkDelegate> workActions)
			: this(name, typicalDuration, ArgumentChecker.CheckNotNull(workActions).ToArray())
		{
		}

		public MethodDelegateWorker(String name, TimeSpan typicalDuration, params WorkDelegate[] workActions)
			: base(name ?? BuildWorkerName(workActions))
		{
			ArgumentChecker.CheckNotNull(workActions);
			ArgumentChecker.CheckAllNotNull(workActions);
			ArgumentChecker.CheckNotNull(typicalDuration);
			this.workActions = workActions;
			this.ProgressCalculator.TypicalDuration = typicalDuration;

			// register work stat values for progress calculator
			this.HProgressCalculator.RegisterWorkTaskOperationStatistics(this.WorkerStatus.OperationStatistics);
		}

		#endregion

		public static String BuildWorkerName(params WorkDelegate[] workActions)
		{
			// Builds the default worker name from the delegates' method names, separated by "+".
			return workActions.ToString(e => e.Method.Name, "+");
		}

		public Boolean CheckIsStopRequested()
		{
			return base.CheckIsStopRequested(false, false);
		}

		public new CancellationToken StopAbortCancellationToken
		{
			get
			{
				return base.StopAbortCancellationToken;
			}
		}

		#region AbstractSimpleWorker

		protected override void Initialize()
		{
			this.workIndex = 0;
			// LevelDown opens the sub-level for the first delegate. Each success closes it with
			// LevelUp(1) and opens the next.
			this.HProgressCalculator.TotalWork = this.workActions.Length;
			this.HProgressCalculator.LevelDown();
		}

		protected override Boolean Work()
		{
			while (!this.CheckIsStopRequested() && this.workIndex < this.workActions.Length)
			{
				if (this.workActions[this.workIndex](this))
				{
					this.HProgressCalculator.LevelUp(1);
					this.HProgressCalculator.LevelDown();
					this.workIndex++;
				}
				else
				{
					return false;
				}
			}
			// True only when every delegate succeeded; a stop request with delegates left yields
			// false.
			return (this.workIndex >= this.workActions.Length);
		}

		protected override void Finalize(Boolean failed)
		{
			// Balances the sub-level left open by Initialize or by the last successful delegate.
			this.HProgressCalculator.LevelUp(0);
		}

		#endregion

		private readonly WorkDelegate[] workActions;
		private Int32 workIndex;
	}
}
