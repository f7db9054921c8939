using System;
using System.Reflection;
using GardeNo.Utilities;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// Runs a delegate with the input set before (e.g. on a worker thread) and keeps its result; an exception thrown
    /// by the delegate becomes the result. ExecutionFinished is raised on the executing thread.
    /// </summary>
    public class ProcessDelegateAction
    {
        private readonly Delegate _action;
        private object[] _input = new object[0];

        public ProcessDelegateAction(Delegate action)
        {
            ArgumentChecker.CheckNotNull(action, "action");
            _action = action;
        }

        public event Action<ProcessDelegateAction> ExecutionFinished;

        /// <summary>The delegate's return value, or the exception it threw.</summary>
        public object Result { get; private set; }

        public void SetInput(object[] input)
        {
            _input = input ?? new object[0];
        }

        public void Execute()
        {
            try
            {
                Result = _action.DynamicInvoke(_input);
            }
            catch (TargetInvocationException ex)
            {
                Result = ex.InnerException;
            }
            catch (Exception ex)
            {
                Result = ex;
            }
            ExecutionFinished?.Invoke(this);
        }
    }
}
