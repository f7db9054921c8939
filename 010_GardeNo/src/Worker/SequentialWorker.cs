using GardeNo.Logging;
using GardeNo.States;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Worker
{
	/// <summary>
	/// Encapsulates a task, that is executed none-parallel.
	/// </summary>
	/// <typeparam name="T">
	/// The type of the worker, that is part of this SequentialWorker.
	/// </typeparam>
	public class SequentialWorker<T> : AbstractSequentialWorker<T> where T : class, IWorker
	{
		/// <summary>
		/// Initializes a new instance of this class by the specified name.
		/// </summary>
		/// <param name="name">
		/// The name.
		/// </param>
		public SequentialWorker(string? name = null) : base(name)
        {
        }

        /// <summary>
        /// Adds a new worker to the current sequential worker.
        /// </summary>
        /// <param name="worker">
        /// The worker to be added.
        /// </param>
        /// <param name="executeOnFinish">
        /// Determines whether the next worker in this sequential worker can be executed, when
        /// this worker properly is finished ({@link State#FINISHED}).
        /// </param>
        /// <param name="executeOnFail">
        /// Determines whether the next worker in this sequential worker can be executed, when
        /// this worker is finished abnormally ({@link State#FAILED}).
        /// </param>
        /// <param name="role">
        /// The role of the worker.
        /// </param>
        public new T Add(T worker,
            ParentSettings.WorkerExecutionMode executeOnFinish = ParentSettings.WorkerExecutionMode.Execute,
            ParentSettings.WorkerExecutionMode executeOnFail = ParentSettings.WorkerExecutionMode.Skip,
            string? role = null)
        {
            // This only narrows the return type to T; the defaults let the next worker run after
            // success and skip it after failure.
            return base.Add(worker, executeOnFinish, executeOnFail, role);
        }
    }
}
