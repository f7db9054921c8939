using System.Linq;
using System.Threading;
using GardeNo.Worker.Progress;

namespace GardeNo.Worker
{
    /// <summary>
    /// Runs its children at the same time, each on its own thread, and finishes when all of them
    /// have terminated. A stopped child waits on its thread until it may go on (its stop condition
    /// includes the one of this worker).
    /// </summary>
    /// <typeparam name="T">The type of the child workers.</typeparam>
    public abstract class AbstractParallelWorker<T> : AbstractManagerWorker<T> where T : class, IWorker
    {
        protected AbstractParallelWorker(string name = null) : base(name)
        {
        }

        public override bool ExecutesChildsAsynchonously
        {
            get { return true; }
        }

        /// <summary>Appends a child.</summary>
        protected T Add(T worker, string role = null)
        {
            return Set(-1, worker, role);
        }

        protected override IProgressCalculator CreateProgressCalculator()
        {
            return new ParallelProgressCalculator(this);
        }

        protected override void Initialize()
        {
        }

        protected override bool Work()
        {
            T[] workers = Snapshot().Where(e => e.WorkerState.IsInit()).ToArray();
            CountdownEvent running = new CountdownEvent(workers.Length + 1);

            foreach (T worker in workers)
            {
                worker.RunAsync(false, (e, finished) => running.Signal());
            }

            running.Signal();
            running.Wait();
            return true;
        }

        protected override void Finalize(bool failed)
        {
        }
    }
}
