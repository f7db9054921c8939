using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Worker
{
	/// <summary>
	/// Runs its work delegates one after another. Each delegate maps to one progress step, and a
	/// delegate returning false fails the whole worker.
	/// </summary>
	public class MethodDelegateWorker : AbstractSimpleWorker, IDelegateWorker
	{
		public delegate Boolean WorkDelegate(IDelegateWorker worker);

		#region Constructors

		/// <summary>
		/// One second is used as the typical duration when none is given.
		/// </summary>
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

		/// <summary>
		/// Example: delegates LoadData and Save give a name joined from "LoadData" and "Save".
		/// </summary>
		public static String BuildWorkerName(params WorkDelegate[] workActions)
		{
			return workActions.ToString(e => e.Method.Name, "+");
		}

		public Boolean CheckIsStopRequested()
		{
			// Both flags are false, so this check does not pause or stop the worker as a side
			// effect; it only reports.
			return base.CheckIsStopRequested(false, false);
		}

		public IWorkTask RecordTask(String taskId, Int64 totalWork,
											   String argName1 = null, Object argValue1 = null,
											   String argName2 = null, Object argValue2 = null,
											   String argName3 = null, Object argValue3 = null,
											   String argName4 = null, Object argValue4 = null,
											   String argName5 = null, Object argValue5 = null,
											   String argName6 = null, Object argValue6 = null,
											   String argName7 = null, Object argValue7 = null,
											   String argName8 = null, Object argValue8 = null,
											   String argName9 = null, Object argValue9 = null,
											   String argName10 = null, Object argValue10 = null)
		{
			return ((IWorkTaskRecorder)(this.ProgressCalculator)).RecordTask(taskId, totalWork,
												  argName1, argValue1, argName2, argValue2, argName3, argValue3,
												  argName4, argValue4, argName5, argValue5, argName6, argValue6,
												  argName7, argValue7, argName8, argValue8, argName9, argValue9,
												  argName10, argValue10);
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
			// One progress unit per delegate. LevelDown opens a sublevel so a delegate's own task
			// recording fills in its step.
			this.HProgressCalculator.TotalWork = this.workActions.Length;
			this.HProgressCalculator.LevelDown();
		}

		protected override Boolean Work()
		{
			// workIndex survives across Work calls, so resuming after a stop continues with the
			// next unfinished delegate.
			while (!this.CheckIsStopRequested() && this.workIndex < this.workActions.Length)
			{
				if (this.workActions[this.workIndex](this))
				{
					// Closes the finished delegate's sublevel, counts one unit, and opens a
					// sublevel for the next delegate. Example: with 4 delegates, each completion
					// adds 1 of 4.
					this.HProgressCalculator.LevelUp(1);
					this.HProgressCalculator.LevelDown();
					this.workIndex++;
				}
				else
				{
					return false;
				}
			}
			return (this.workIndex >= this.workActions.Length);
		}

		protected override void Finalize(Boolean failed)
		{
			// Closes the sublevel left open by Initialize or by the last LevelDown, whether or not
			// the work failed.
			this.HProgressCalculator.LevelUp(0);
		}

		#endregion

		private readonly WorkDelegate[] workActions;
		private Int32 workIndex;
	}
}
