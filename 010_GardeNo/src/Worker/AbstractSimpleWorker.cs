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
