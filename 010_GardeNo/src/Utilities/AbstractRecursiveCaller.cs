namespace GardeNo.Utilities
{
    using System;
    using System.Reflection;

    using GardeNo.Utilities.Extensions;

    /// <summary>
    /// A base class for chaining sequential function calls.
    /// </summary>
    public abstract class AbstractRecursiveCaller
    {
        private int _callIndex;

        private Delegate[] _callers = new Delegate[0];
        
        /// <summary>
        /// Initializes a new instance of the AbstractRecursiveCaller type.
        /// </summary>
        protected AbstractRecursiveCaller()
        {
            _callIndex = 0;
        }

        /// <summary>
        /// Add a caller to call at a later point.
        /// </summary>
        /// <typeparam name="T">The type of the caller, which must extend <see cref="AbstractRecursiveCaller"/></typeparam>
        /// <param name="caller">A delegate to call</param>
        public void AddCaller<T>(Action<T> caller) where T : AbstractRecursiveCaller
        {
            ArgumentChecker.CheckNotNull(caller, nameof(caller));

            _callers = _callers.Add<Delegate>(caller);
        }

        /// <summary>
        /// Reset the caller to call the functions from the first.
        /// </summary>
        public void Reset()
        {
            _callIndex = 0;
        }

        /// <summary>
        /// Invoke the next caller.
        /// </summary>
        public void InvokeNext()
        {
            var i = _callIndex;
            _callIndex++;
            try
            {
                ArgumentChecker.CheckTrue(i < _callers.Length, $"No more callers to invoke at {(_callers.Length > 0 ? _callers[_callers.Length - 1] : null)}");
                _callers[i].DynamicInvoke(this);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                _callIndex--;
            }
        }
    }
}
