/*
 * Runs a delegate with a stored argument array from a parameterless Run method, so that Run can
 * serve as a thread's start method, as ThreadExtension.CreateSubThread uses it. Run either passes
 * the delegate and its arguments to RunThreadDelegate or calls DynamicInvoke itself, and keeps the
 * return value in Result. Whatever happens, Run finally drops the current thread's entry from
 * ThreadExtension's cache.
 */
using System;
using System.Reflection;
using System.Threading;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Threading
{
    /// <summary>Class that supports the running of a method in a thread.</summary>
    public class ThreadRunner
    {
        private ILogger logger;
        private Delegate runMethod;
        private object[] parameters;
        private object result;
        private RunDelegateDelegate runThreadDelegate;

        /// <summary>Constructor</summary>
        /// <param name="method">runmethod</param>
        /// <param name="parameters">parameters of runmethod</param>
        public ThreadRunner(Delegate method, params object[] parameters)
        {
            // Only the delegate is checked; parameters goes unchanged to DynamicInvoke or to
            // RunThreadDelegate.
            ArgumentChecker.CheckNotNull(method, "method");

            RunMethod = method;
            Parameters = parameters;
        }

        /// <summary>The run method of the thread</summary>
        public Delegate RunMethod
        {
            get
            {
                return runMethod;
            }
            private set
            {
                runMethod = value;
            }
        }

        /// <summary>Parameters of the run method</summary>
        public object[] Parameters
        {
            get
            {
                return parameters;
            }
            private set
            {
                parameters = value;
            }
        }

        /// <summary>Result of the run method</summary>
        public object Result
        {
            get
            {
                return result;
            }
            private set
            {
                result = value;
            }
        }

        /// <summary>Optional delegate that is called instead of direct calling the run method. Useful to e.g. set some thread related context</summary>
        public RunDelegateDelegate RunThreadDelegate
        {
            get
            {
                return runThreadDelegate;
            }
            set
            {
                runThreadDelegate = value;
            }
        }

        /// <summary>Logger</summary>
        public ILogger Logger
        {
            get
            {
                // Without an explicit logger each read returns the shared Logger.Instance; nothing
                // is stored in the field.
                if (logger == null)
                    return GardeNo.Logging.Logger.Instance;
                return logger;
            }
            set
            {
                logger = value;
            }
        }

        /// <summary>Runs the thread</summary>
        public void Run()
        {
            try
            {
                // When a run delegate is set, it receives the method and arguments and is
                // responsible for invoking them; its return value becomes Result.
                if (RunThreadDelegate != null)
                    Result = RunThreadDelegate(RunMethod, Parameters);
                else
                    Result = RunMethod.DynamicInvoke(Parameters);
            }
            catch (TargetInvocationException ex)
            {
                // DynamicInvoke wraps exceptions from the target in TargetInvocationException. The
                // wrapper is logged here and its inner exception is rethrown, so the thread ends
                // with the target's own exception. Other exception types pass through unlogged.
                Logger.Exception(LogLevel.Error, ex, "InInnerException of TargetInvocationException of ThreadRunner.Run on Thread {0}", Thread.CurrentThread);
                ex.InnerException.PreserveStackTrace();
                throw ex.InnerException;
            }
            finally
            {
                // Runs on success and failure alike, so the finished thread's parent link and run
                // delegate leave the cache at once instead of waiting for ThreadExtension's
                // IsAlive check.
                ThreadExtension.RemoveThreadFromCache(Thread.CurrentThread.ManagedThreadId);
            }
        }
    }
}
