using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System.Linq;

namespace GardeNo.Worker {
    /// <summary>
    /// Extension to <see cref="WorkerState"/>.
    /// </summary>
    public static class WorkerStateExtension {
        /// <summary>
        /// Returns whether the worker state is one of the given states.
        /// </summary>
        public static bool IsInState(this WorkerState workerState, params WorkerState[] states) {
            // An empty states array yields false, so IsInState() with no arguments never matches
            // and AssertIs() with no arguments always throws.
            return states.Any(e => workerState == e);
        }

        /// <summary>
        /// Returns whether the worker is in the initial state.
        /// </summary>
        public static bool IsInit(this WorkerState workerState) {
            return workerState.IsInState(WorkerState.Init);
        }

        /// <summary>
        /// Returns whether the worker is running or stopped (possibly temporarily).
        /// </summary>
        public static bool IsWorking(this WorkerState workerState) {
            // Paused and Stopped count as working, so IsWorking is true for exactly the states
            // where IsSleeping or IsRunning is true.
            return workerState.IsInState(WorkerState.Running, WorkerState.Stopped, WorkerState.Paused);
        }

        /// <summary>
        /// Returns whether the worker is finished with succcess, with errors or failed.
        /// </summary>
        public static bool IsTerminated(this WorkerState workerState) {
            return workerState.IsInState(WorkerState.FinishedSuccessful, WorkerState.FinishedWithErrors, WorkerState.Failed);
        }

        /// <summary>
        /// Returns whether the worker has finished successfully or with errors.
        /// </summary>
        public static bool IsFinished(this WorkerState workerState) {
            return workerState.IsInState(WorkerState.FinishedSuccessful, WorkerState.FinishedWithErrors);
        }

        /// <summary>
        /// Returns whether the worker has finished due to a failure.
        /// </summary>
        public static bool IsFailed(this WorkerState workerState) {
            return workerState.IsInState(WorkerState.Failed);
        }

        /// <summary>
        /// Returns whether the worker is running.
        /// </summary>
        public static bool IsRunning(this WorkerState workerState) {
            return workerState.IsInState(WorkerState.Running);
        }

        /// <summary>
        /// Returns whether the worker is in a sleeping state.
        /// </summary>
        public static bool IsSleeping(this WorkerState workerState) {
            return workerState.IsInState(WorkerState.Stopped, WorkerState.Paused);
        }

        /// <summary>
        /// Returns whether the worker is not running anymore.
        /// </summary>
        public static bool IsNotRunning(this WorkerState workerState) {
            // Init, Stopped, Paused and all terminal states count as not running here, so this is
            // broader than IsTerminated.
            return !workerState.IsInState(WorkerState.Running);
        }

        /// <summary>
        /// Returns whether the worker is at a state different from initialization.
        /// </summary>
        public static bool IsStarted(this WorkerState workerState) {
            return !workerState.IsInState(WorkerState.Init);

        }

        /// <summary>
        /// Asserts that current worker state is not one of the given states.
        /// Otherwise an <see cref="IllegalStateException"/> is thrown.
        /// </summary>
        public static void AssertIsNot(this WorkerState workerState, params WorkerState[] states) {
            if (workerState.IsInState(states)) {
                // The placeholders are swapped on purpose: {1} is the actual state and {0} the
                // joined list of forbidden states.
                throw new IllegalStateException(string.Format("Worker in state '{1}' is not acceptable, state must not be '{0}'", states.ToString(", ", null, "and"), workerState));
            }
        }

        /// <summary>
        /// Asserts that current worker state is one of the given states.
        /// Otherwise an <see cref="IllegalStateException"/> is thrown.
        /// </summary>
        public static void AssertIs(this WorkerState workerState, params WorkerState[] states) {
            if (!workerState.IsInState(states)) {
                throw new IllegalStateException(string.Format("Worker in state '{1}' is not acceptable, state must be '{0}'", states.ToString(", ", null, "or"), workerState));
            }
        }

        /// <summary>
        /// A <see cref="WorkerState"/> can be described by two states, e.g. running/failed,
        /// but the state information must be summarized to provide output for external observers.
        /// 
        /// The state information will be prioritized as follows:
        /// 
        /// Any ordinary work state prevails the initial state
        /// A running state prevails any ordinary work state
        /// A stopped or sleeping state prevails a finished or failured state
        /// Among finished or failed states the first given state prevails
        /// 
        /// For Example:
        /// If a worker is running and one of its descendant workers failed, the more prominent running state will be delivered as status information.
        /// </summary>
        public static WorkerState ActiveState(this WorkerState workerState, WorkerState otherState) {
            // The result is not symmetric: for terminal states the receiver wins over another
            // terminal state, so Failed.ActiveState(FinishedSuccessful) is Failed while the
            // reverse call gives FinishedSuccessful.
            switch (workerState) {
                case WorkerState.Init:
                    // Init yields to anything, including another Init, so two Init states combine
                    // to Init.
                    return otherState;

                case WorkerState.Running:
                    // Running wins regardless of the other state, so Running.ActiveState(Failed)
                    // is Running.
                    return workerState;

                case WorkerState.Stopped:
                case WorkerState.Paused:
                    // A running, stopped or paused other state is returned in preference, so
                    // Stopped.ActiveState(Running) is Running and Stopped.ActiveState(Paused) is
                    // Paused; only Init or terminal other states leave this one in place.
                    return otherState.IsWorking() ? otherState : workerState;

                case WorkerState.FinishedSuccessful:
                case WorkerState.FinishedWithErrors:
                case WorkerState.Failed:
                    // Only a working other state replaces a terminal one, so
                    // Failed.ActiveState(Init) returns Failed.
                    return otherState.IsWorking() ? otherState : workerState;

                default:
                    // Any state value not listed above is returned unchanged and ignores the other
                    // state.
                    return workerState;
            }
        }
    }
}
