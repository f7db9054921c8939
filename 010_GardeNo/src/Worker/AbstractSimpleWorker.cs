using System;
using GardeNo.Progress;
using GardeNo.Worker.Progress;

namespace GardeNo.Worker
{
    /// <summary>
    /// Base of a worker without child workers: its progress is counted in work units on a
    /// <see cref="HierarchicalProgressCalculator"/>. Initialize and Finalize do nothing unless overridden.
    /// </summary>
    public abstract class AbstractSimpleWorker : AbstractWorker
    {
        protected AbstractSimpleWorker(string name = null) : base(name)
        {
        }

        /// <summary>The work based progress calculator of this worker.</summary>
        public new IWorkProgressCalculator ProgressCalculator
        {
            get { return (IWorkProgressCalculator)base.ProgressCalculator; }
        }

        /// <summary>The progress calculator as the hierarchical one (levels of work).</summary>
        protected HierarchicalProgressCalculator HProgressCalculator
        {
            get { return (HierarchicalProgressCalculator)base.ProgressCalculator; }
        }

        /// <summary>The status of this worker (statistics, progress, ...).</summary>
        public WorkerStatus WorkerStatus
        {
            get { return GetWorkerStatus<WorkerStatus>(); }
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
            return this.ProgressCalculator.RecordTask(taskId, totalWork,
                                    argName1, argValue1, argName2, argValue2, argName3, argValue3,
                                    argName4, argValue4, argName5, argValue5, argName6, argValue6,
                                    argName7, argValue7, argName8, argValue8, argName9, argValue9,
                                    argName10, argValue10);
        }

        protected override IProgressCalculator CreateProgressCalculator()
        {
            return new HierarchicalProgressCalculator(this, 20);
        }

        protected override void Initialize()
        {
        }

        protected override void Finalize(bool failed)
        {
        }
    }
}
