using GardeNo.Worker.Progress;
using WorkerExecutionMode = GardeNo.Worker.ParentSettings.WorkerExecutionMode;

namespace GardeNo.Worker
{
    /// <summary>
    /// Runs its children one after another on its own thread. Whether a child runs is decided by its
    /// execution mode for the state of the previous child (finished or failed): Skip leaves it out,
    /// Execute runs it and its state decides on the next child, Transparent runs it but passes the
    /// previous state on. A stopped child stops this worker; on resume the child is continued.
    /// When the state passed on at the end is Failed, this worker fails with a
    /// <see cref="SubWorkerFailedException"/>.
    /// </summary>
    /// <typeparam name="T">The type of the child workers.</typeparam>
    public abstract class AbstractSequentialWorker<T> : AbstractManagerWorker<T> where T : class, IWorker
    {
        private int _currentIndex;
        private WorkerState _previousState;
        private IWorker _previousWorker;
        private IWorker _currentWorker;

        protected AbstractSequentialWorker(string name = null) : base(name)
        {
        }

        /// <summary>
        /// Appends a child that runs after the previous one finished (<paramref name="executeOnFinish"/>)
        /// or failed (<paramref name="executeOnFail"/>).
        /// </summary>
        protected T Add(T worker, WorkerExecutionMode executeOnFinish = WorkerExecutionMode.Execute,
            WorkerExecutionMode executeOnFail = WorkerExecutionMode.Skip, string role = null)
        {
            Set(-1, worker, role);
            ParentSettings settings = GetWorkerSettings(GetWorkerIndex(worker));
            settings.ExecuteOnFinishedPrevious = executeOnFinish;
            settings.ExecuteOnFailedPrevious = executeOnFail;
            return worker;
        }

        /// <summary>The child running right now, null if none.</summary>
        protected IWorker CurrentChildWorker
        {
            get { return _currentWorker; }
        }

        /// <summary>The state passed on by the children run so far (Finished or Failed).</summary>
        protected WorkerState PreviousWorkerState
        {
            get { return _previousState; }
        }

        /// <summary>Aborts the children not terminated yet, except the final ones (Transparent on failure).</summary>
        protected void AbortRegularChilds(string reason = null)
        {
            foreach (T worker in Snapshot())
            {
                int index = GetWorkerIndex(worker);
                if (index >= 0 && GetWorkerSettings(index).ExecuteOnFailedPrevious != WorkerExecutionMode.Transparent
                    && !worker.WorkerState.IsTerminated())
                {
                    worker.Abort(reason);
                }
            }
        }

        /// <summary>Called when a child this worker has run has terminated.</summary>
        protected virtual void OnSubWorkerTerminated(T subWorker)
        {
        }

        /// <summary>
        /// Decides at the end whether this worker failed: by default when the state passed on is Failed.
        /// </summary>
        protected virtual bool CalculateFailedOnChildWorkerState(WorkerState lastChildWorkerState,
            IWorker lastChildWorker, out IWorker failedChildWorker)
        {
            failedChildWorker = lastChildWorker;
            return lastChildWorkerState == WorkerState.Failed;
        }

        protected override void Initialize()
        {
            _currentIndex = 0;
            _previousState = WorkerState.Finished;
            _previousWorker = null;
        }

        protected override bool Work()
        {
            for (; _currentIndex < CountWorkers(); _currentIndex++)
            {
                T worker = GetWorker(_currentIndex);

                // a child terminated before (e.g. aborted) is not run again, its state is passed on
                if (!worker.WorkerState.IsTerminated())
                {
                    WorkerExecutionMode mode = GetWorkerSettings(_currentIndex).GetExecutionMode(_previousState);
                    if (mode == WorkerExecutionMode.Skip)
                    {
                        continue;
                    }

                    if (CheckIsStopRequested())
                    {
                        return false;
                    }

                    _currentWorker = worker;
                    try
                    {
                        if (!worker.Run(true))
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        _currentWorker = null;
                    }

                    OnSubWorkerTerminated(worker);
                    if (mode == WorkerExecutionMode.Transparent)
                    {
                        continue;
                    }
                }

                _previousState = worker.WorkerState.IsFailed() ? WorkerState.Failed : WorkerState.Finished;
                _previousWorker = worker;
            }

            IWorker failedChildWorker;
            if (CalculateFailedOnChildWorkerState(_previousState, _previousWorker, out failedChildWorker))
            {
                throw new SubWorkerFailedException(this, failedChildWorker);
            }
            return true;
        }

        protected override void Finalize(bool failed)
        {
        }
    }
}
