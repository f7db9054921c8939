using System;
using System.Threading;
using System.Threading.Tasks;

namespace GardeNo.Utilities {
  /// <summary>
  /// Provides some functionality to invoke synchronous methods asynchronously,  
  /// where the invokation can be controlled and you can wait for a timeout.
  /// </summary>
  public static class AsyncCallUtilities {
    /// <summary>
    /// The execution state of a direct method aync call
    /// </summary>
    public enum CallState {
      /// <summary>
      /// A state that indictes that the sync method call wrapper has not been used
      /// </summary>
      Init,
      /// <summary>
      /// A state that indictes that the method call wrapper has been created but not executed 
      /// </summary>
      Submitted,
      /// <summary>
      /// A state that indictes that the method wrapper has been submitted and is actually processed
      /// </summary>
      Running,
      /// <summary>
      /// A state that indicates that the execution of the method wrapper has been finished
      /// </summary>
      ExecutionFinished,
      /// <summary>
      /// A state that idicates, that the result of the method wrapper has been processed  
      /// </summary>
      ProcessingFinished
    }

    /// <summary>
    /// Invokes a function.
    /// </summary>
    /// <param name="function">The function that should be invoked.</param>
    /// <param name="timeout">The maximum time allowed to execute this call.</param>
    /// <param name="completed"><code>True</code>, if the action has completed without timout, <code>false</code>, otherwise.</param>
    /// <param name="signalProcessingFinishedAuto"><code>True</code> causes a call of the result automatically
    /// function <see cref="CallHandler.SignalProcessingFinished"/> after the result has been set.
    /// If <code>false</code> then the result processing must be explicitely acknowledeged by a 
    /// call of <see cref="CallHandler.SignalProcessingFinished"/>. This should not be used when no processing is necessary.
    /// Furthermore the caller should not use any thread-synchronization facility (like Lock, etc) *before* 
    /// waiting with <see cref="CallHandler.WaitToProcessingFinished"/> for the signal, because
    /// without synchronization this might lead to a dead-lock and the call is not executed concurrently, 
    /// i.e. only after finishing fetching the resuls has completed, the call is started. </param>
    /// <param name="taskScheduler">The task scheduler that should be used to run the action. If <code>null</code>, then the default scheduler is used.</param>
    /// <param name="parameters">The parameters for the method execution.</param>
    /// <returns>The return value of the call handler, that controls the execution of the method.'</returns>
    /// <exception cref="System.Reflection.TargetParameterCountException">If the number of parameters does not fit the method's signature</exception>
    /// <exception cref="System.ArgumentException">If some of the parameters are value and do not fit the parameter signature</exception>
    /// <exception cref="System.ArgumentNullException">If parameters is null. </exception>
    /// <exception cref="System.Reflection.TargetInvocationException">If the method block throws an exception. </exception>
    public static CallHandler TimeoutInvoke(this Delegate function, TimeSpan timeout, TaskScheduler taskScheduler, out bool completed, bool signalProcessingFinishedAuto = true, params object[] parameters) {
      // The non-generic overload: it starts the call, blocks until it is actually running, and
      // then waits at most the given timeout for it to end.
      ArgumentChecker.CheckNotNull(function, "function");

      // call the function
      var ch = new CallHandler(function, signalProcessingFinishedAuto, parameters);
      // If taskScheduler is null, StartNew uses Task.Factory.
      ch.StartNew(taskScheduler);

      // wait until the call has been started
      ch.WaitToStart();

      // wait until the call has finished
      completed = ch.WaitToFinishExecution(timeout);

      // The handler is returned even after a timeout; the call may still be running, and Result
      // stays null until it finishes.
      return ch;
    }

    /// <summary>
    /// Returns the result of the call handler and releases the handler.
    /// </summary>
    static object ResultAndDispose(CallHandler ch) {
      using (ch) return ch.Result;
    }

    /// <summary>
    /// Invokes a function with 1 parameter.
    /// </summary>
    /// <typeparam name="T1">The type of the parameter.</typeparam>
    /// <typeparam name="TResult">The return type of the invocation.</typeparam>
    /// <param name="function">The function that should be invoked.</param>
    /// <param name="timeout">The maximum time allowed to execute this call.</param>
    /// <param name="taskScheduler">The task scheduler that should be used to run the action. If <code>null</code>, then the default scheduler is used.</param>
    /// <param name="completed"><code>True</code>, if the action has completed without timout, <code>false</code>, otherwise.</param>
    /// <param name="param1">The first parameter.</param>
    /// <returns>The result returned by the function.</returns>
    /// <exception cref="System.Reflection.TargetParameterCountException">If the number of parameters does not fit the method's signature</exception>
    /// <exception cref="System.ArgumentException">If some of the parameters are value and do not fit the parameter signature</exception>
    /// <exception cref="System.ArgumentNullException">If parameters is null. </exception>
    /// <exception cref="System.Reflection.TargetInvocationException">If the method block throws an exception. </exception>
    public static TResult TimeoutInvoke<T1, TResult>(this Func<T1, TResult> function, TimeSpan timeout, TaskScheduler taskScheduler, out bool completed, T1 param1) {
      ArgumentChecker.CheckNotNull(function, "function");

      // The automatic processing signal is always used here, because the typed overloads do not
      // return the handler. If the call times out, Result is still null, so default(TResult) is
      // returned and completed is false.
      var res = ResultAndDispose(TimeoutInvoke(function, timeout, taskScheduler, out completed, true, param1));
      // The null check avoids an invalid cast when TResult is a value type and the result has not
      // been set.
      return res == null ? default(TResult) : (TResult)(res);
    }

    /// <summary>
    /// Invokes a function with 2 parameters.
    /// </summary>
    /// <typeparam name="T1">The type of the first parameter.</typeparam>
    /// <typeparam name="T2">The type of the second paramater.</typeparam>
    /// <typeparam name="TResult">The return type of the invocation.</typeparam>
    /// <param name="function">The function that should be invoked.</param>
    /// <param name="timeout">The maximum time allowed to execute this call.</param>
    /// <param name="taskScheduler">The task scheduler that should be used to run the action. If <code>null</code>, then the default scheduler is used.</param>
    /// <param name="completed"><code>True</code>, if the action has completed without timout, <code>false</code>, otherwise.</param>
    /// <param name="param1">The first parameter.</param>
    /// <param name="param2">The second parameter.</param>
    /// <returns>The result returned by the function.</returns>
    /// <exception cref="System.Reflection.TargetParameterCountException">If the number of parameters does not fit the method's signature</exception>
    /// <exception cref="System.ArgumentException">If some of the parameters are value and do not fit the parameter signature</exception>
    /// <exception cref="System.ArgumentNullException">If parameters is null. </exception>
    /// <exception cref="System.Reflection.TargetInvocationException">If the method block throws an exception. </exception>
    public static TResult TimeoutInvoke<T1, T2, TResult>(
      this Func<T1, T2, TResult> function,
      TimeSpan timeout,
      TaskScheduler taskScheduler,
      out bool completed,
      T1 param1, T2 param2) {
      ArgumentChecker.CheckNotNull(function, "function");

      var res = ResultAndDispose(TimeoutInvoke(function, timeout, taskScheduler, out completed, true, param1, param2));
      return res == null ? default(TResult) : (TResult)(res);
    }

    /// <summary>
    /// Invokes a function with 3 parameters.
    /// </summary>
    /// <typeparam name="T1">The type of the first parameter.</typeparam>
    /// <typeparam name="T2">The type of the second parameter.</typeparam>
    /// <typeparam name="T3">The type of the third paramater.</typeparam>
    /// <typeparam name="TResult">The return type of the invocation.</typeparam>
    /// <param name="function">The function that should be invoked.</param>
    /// <param name="timeout">The maximum time allowed to execute this call.</param>
    /// <param name="taskScheduler">The task scheduler that should be used to run the action. If <code>null</code>, then the default scheduler is used.</param>
    /// <param name="completed"><code>True</code>, if the action has completed without timout, <code>false</code>, otherwise.</param>
    /// <param name="param1">The first parameter.</param>
    /// <param name="param2">The second parameter.</param>
    /// <param name="param3">The third parameter.</param>
    /// <returns>The result returned by the function.</returns>
    /// <exception cref="System.Reflection.TargetParameterCountException">If the number of parameters does not fit the method's signature</exception>
    /// <exception cref="System.ArgumentException">If some of the parameters are value and do not fit the parameter signature</exception>
    /// <exception cref="System.ArgumentNullException">If parameters is null. </exception>
    /// <exception cref="System.Reflection.TargetInvocationException">If the method block throws an exception. </exception>
    public static TResult TimeoutInvoke<T1, T2, T3, TResult>(
      this Func<T1, T2, T3, TResult> function,
      TimeSpan timeout,
      TaskScheduler taskScheduler,
      out bool completed,
      T1 param1, T2 param2,
      T3 param3) {
      ArgumentChecker.CheckNotNull(function, "function");

      var res = ResultAndDispose(TimeoutInvoke(function, timeout, taskScheduler, out completed, true, param1, param2, param3));
      return res == null ? default(TResult) : (TResult)(res);
    }

    /// <summary>
    /// Invokes a function using the default task scheduler from the threadpool.
    /// </summary>
    /// <typeparam name="T1">The type of the parameter.</typeparam>
    /// <typeparam name="TResult">The return type of the invocation.</typeparam>
    /// <param name="function">The function that should be invoked.</param>
    /// <param name="timeout">The maximum time allowed to execute this call.</param>
    /// <param name="completed"><code>True</code>, if the action has completed without timeout, <code>false</code>, otherwise.</param>
    /// <param name="param1">The first parameter.</param>
    /// <returns>The result returned by the function.</returns>
    /// <exception cref="System.Reflection.TargetParameterCountException">If the number of parameters does not fit the method's signature</exception>
    /// <exception cref="System.ArgumentException">If some of the parameters are value and do not fit the parameter signature</exception>
    /// <exception cref="System.ArgumentNullException">If parameters is null. </exception>
    /// <exception cref="System.Reflection.TargetInvocationException">If the method block throws an exception. </exception>
    public static TResult TimeoutInvoke<T1, TResult>(this Func<T1, TResult> function, TimeSpan timeout, out bool completed, T1 param1) {
      ArgumentChecker.CheckNotNull(function, "function");

      // A null scheduler makes the call run through Task.Factory, the default scheduler.
      var res = ResultAndDispose(TimeoutInvoke(function, timeout, null, out completed, true, param1));
      return res == null ? default(TResult) : (TResult)(res);
    }

    /// <summary>
    /// Invokes a function with 2 parameters using the default task scheduler from the threadpool.
    /// </summary>
    /// <typeparam name="T1">The type of the first parameter.</typeparam>
    /// <typeparam name="T2">The type of the second paramater.</typeparam>
    /// <typeparam name="TResult">The return type of the invocation.</typeparam>
    /// <param name="function">The function that should be invoked.</param>
    /// <param name="timeout">The maximum time allowed to execute this call.</param>
    /// <param name="completed"><code>True</code>, if the action has completed without timeout, <code>false</code>, otherwise.</param>
    /// <param name="param1">The first parameter.</param>
    /// <param name="param2">The second parameter.</param>
    /// <returns>The result returned by the function.</returns>
    /// <exception cref="System.Reflection.TargetParameterCountException">If the number of parameters does not fit the method's signature</exception>
    /// <exception cref="System.ArgumentException">If some of the parameters are value and do not fit the parameter signature</exception>
    /// <exception cref="System.ArgumentNullException">If parameters is null. </exception>
    /// <exception cref="System.Reflection.TargetInvocationException">If the method block throws an exception.</exception>
    public static TResult TimeoutInvoke<T1, T2, TResult>(this Func<T1, T2, TResult> function, TimeSpan timeout, out bool completed, T1 param1, T2 param2) {
      ArgumentChecker.CheckNotNull(function, "function");

      var res = ResultAndDispose(TimeoutInvoke(function, timeout, null, out completed, true, param1, param2));
      return res == null ? default(TResult) : (TResult)(res);
    }

    /// <summary>
    /// Invokes a function with 3 parameters using the default task scheduler from the threadpool.
    /// </summary>
    /// <typeparam name="T1">The type of the first parameter.</typeparam>
    /// <typeparam name="T2">The type of the second parameter.</typeparam>
    /// <typeparam name="T3">The type of the third paramater.</typeparam>
    /// <typeparam name="TResult">The return type of the invocation.</typeparam>
    /// <param name="function">The function that should be invoked.</param>
    /// <param name="timeout">The maximum time allowed to execute this call.</param>
    /// <param name="completed"><code>True</code>, if the action has completed without timout, <code>false</code>, otherwise.</param>
    /// <param name="param1">The first parameter.</param>
    /// <param name="param2">The second parameter.</param>
    /// <param name="param3">The third parameter.</param>
    /// <returns>The result returned by the function.</returns>
    /// <exception cref="System.Reflection.TargetParameterCountException">If the number of parameters does not fit the method's signature</exception>
    /// <exception cref="System.ArgumentException">If some of the parameters are value and do not fit the parameter signature</exception>
    /// <exception cref="System.ArgumentNullException">If parameters is null. </exception>
    /// <exception cref="System.Reflection.TargetInvocationException">If the method block throws an exception. </exception>
    public static TResult TimeoutInvoke<T1, T2, T3, TResult>(
        this Func<T1, T2, T3, TResult> function,
        TimeSpan timeout,
        out bool completed,
        T1 param1, T2 param2, T3 param3) {
      ArgumentChecker.CheckNotNull(function, "function");

      var res = ResultAndDispose(TimeoutInvoke(function, timeout, null, out completed, true, param1, param2, param3));
      return res == null ? default(TResult) : (TResult)(res);
    }

    /// <summary>
    /// Allows delayed invocation of an action
    /// </summary>
    /// <param name="delay">The delay when invocation should be started</param>
    /// <param name="action">The action to be called in the background</param>
    /// <exception cref="System.ArgumentOutOfRangeException">If delay exceeds the maximum allowed range</exception>
    public static void DelayedInvoke(TimeSpan delay, Action action) {
      // The context holds the timer so the callback can dispose of it after running the action
      // once.
      var context = new HelperContext { action = action };
      ArgumentChecker.CheckNotNull(delay, "delay");
      context.timer = null;
      // A period of -1 ms turns off periodic signalling, so the action runs only once, after the
      // delay.
      context.timer = new Timer(context.Invoke, null, delay, TimeSpan.FromMilliseconds(-1));
    }
    /// <summary>
    /// Binds the action and its timer together, so the timer can dispose of itself from inside its
    /// own callback.
    /// </summary>
    class HelperContext {
      public Action action;
      public Timer timer;
      public void Invoke(object _) {
        action();
        // A timer created with a period of -1 fires once, so it is disposed right after its single
        // run.
        if (timer != null) timer.Dispose();
      }

    }
    /// <summary>
    /// An action belonging to an asynchronous call along with mechanisms to waits for the different states.
    /// </summary>
    public class CallHandler : IDisposable {
      /// <summary>
      /// The delegate called.
      /// </summary>
      readonly Delegate action;
      /// <summary>
      /// The set of parameters for the call
      /// </summary>
      readonly object[] parameters;
      /// <summary>
      /// Indicates whether a call of <see cref="SignalProcessingFinished"/> will be called automatically after return
      /// </summary>
      readonly bool signalProcessingFinishedAuto;

      /// <summary>
      /// Signal event used to indicate that the method call has been started.
      /// </summary>
      readonly ManualResetEvent startedEvent = new ManualResetEvent(false);
      /// <summary>
      /// Signal event used to indicate that the method has finished 
      /// </summary>
      readonly ManualResetEvent finishedEvent = new ManualResetEvent(false);
      /// <summary>
      /// The task that will fulfill the method call. This is only set after running the wrapper.
      /// </summary>
      Task task;
      /// <summary>
      /// The return value of the action.
      /// </summary>
      object returnValue;
      /// <summary>
      /// the current state of the asynchronous operation.
      /// </summary>
      CallState state;

      /// <summary>
      /// Instantiates a new call wrapper.
      /// </summary>
      /// <param name="action">The method that should be executed asynchronously</param>
      /// <param name="signalProcessingFinishedAuto"><code>True</code> causes a call of the result automatically
      /// function <see cref="SignalProcessingFinished"/> after the result has been set.
      /// If false the result processing must be explicitely acknowledeged by a 
      /// call of <see cref="SignalProcessingFinished"/>. This should not be used when no
      /// processing is necessary.
      /// Furthermore the caller should not use any thread-snchronization before 
      /// waiting with <see cref="WaitToProcessingFinished"/> for the signal, because
      /// without synchronization this might lead to a dead-lock and the call is not executed concurrently, 
      /// i.e. 
      /// only after finishing fetching the resuls has completed, the call is started.
      /// </param>
      /// <param name="parameters">The parameters applied to the call  , <code>null</code> means no parameters and is equal to passing an empty array; the <code>void</code> delegates are treated like functions returning object, e.g. this
      /// means for the <code>Array</code> delegate the CallState, which then will indicate <code>ProcessingFinished</code>, when the 
      /// method <see cref="StartNew()"/> has finished. Any return value in the result, will not be set.</param>
      /// <exception cref="ArgumentNullException">If the action is null</exception>
      public CallHandler(
        Delegate action,
        bool signalProcessingFinishedAuto = true,
        params object[] parameters) {
        // A null parameter array is replaced by an empty array, so DynamicInvoke always gets a
        // non-null argument list.
        ArgumentChecker.CheckNotNull(action, "action");
        this.action = action;
        this.signalProcessingFinishedAuto = signalProcessingFinishedAuto;
        this.parameters = parameters == null ? new object[0] : parameters;
      }

      /// <summary>
      /// The delegate that is called.
      /// </summary>
      public Delegate Action { get { return this.action; } }
      /// <summary>
      /// The task that runs the call.
      /// </summary>
      public Task Task { get { return this.task; } }

      /// <summary>
      /// The result of the call, i.e. a return value, the exception thrown, etc. This is <code>null</code> as long as the CallState is in its <see cref="CallState"/> 
      /// </summary>
      public object Result { get { return this.returnValue; } }

      /// <summary>
      /// Indicates whether a call of <see cref="SignalProcessingFinished"/> will be called automatically after return
      /// </summary>
      public bool SignalProcessingFinishedAuto { get { return signalProcessingFinishedAuto; } }

      /// <summary>
      /// the current state of execution, which can is one of <see cref="CallState"/>.
      /// </summary>
      public CallState State {
        get {
          // The state is written by the worker task under the same lock, so reading it also goes
          // through the lock.
          lock (this) {
            return state;
          }
        }
      }

      /// <summary>
      /// Starts waiting for return of the method. This method should be called only 
      /// once for a call of this object.
      /// </summary>
      /// <param name="taskScheduler">The task scheduler that should be used for running the action.
      ///  If null, then the default scheduler is used.</param>
      /// <exception cref="InvalidOperationException">If this method has already been called for this object.</exception>
      public void StartNew(TaskScheduler taskScheduler) {
        // A TaskFactory is wrapped around the scheduler only when one is given; a null scheduler
        // maps to the default factory.
        StartNew(taskScheduler == null ? Task.Factory : new TaskFactory(taskScheduler));
      }

      /// <summary>
      /// Starte waiting for return of the method. This SHOULD be called only 
      /// once for a call of this object.
      /// </summary>       
      /// <exception cref="InvalidOperationException">If this method has already been called for this object.</exception>
      /// 
      public void StartNew() {
        // The cast picks the TaskFactory overload; a null factory then falls back to Task.Factory.
        StartNew((TaskFactory)null);
      }


      /// <summary>
      /// Starte waiting for return of the method. This SHOULD be called only 
      /// once for a call of this object.
      /// </summary>
      /// <param name="taskFactory">The task factory to be used for scheduling</param>      
      /// <exception cref="InvalidOperationException">If this method has already been called for this object.</exception>
      /// 
      public void StartNew(TaskFactory taskFactory) {
        // A handler can be restarted only from Init or ProcessingFinished, never while a run is
        // still pending or unacknowledged.
        lock (this) {
          ArgumentChecker.CheckTrue(
            state == CallState.Init || state == CallState.ProcessingFinished,
            "Starting a call must not happen, if the call handler has not been re-initialized. State=<{0}>");

          // Setting Submitted under the lock means a second concurrent StartNew fails the check
          // instead of starting twice.
          state = CallState.Submitted;
        }
        // ensure consistency of signalling events
        startedEvent.Reset();
        // Both events are reset before the new task exists, so a waiter cannot see a signal left
        // over from an earlier run.
        finishedEvent.Reset();

        // if task factroy is null then use the default one, e.g. the Task class uses it's current one
        var tf = taskFactory == null ? Task.Factory : taskFactory;
        // do the current (and long running...) thing, But Start it directly
        this.task = tf.StartNew(
            () => {

              // The finally block advances the state even if the delegate throws, so waiters on
              // the finished state are not left hanging.
              try {
                lock (this) {
                  state = CallState.Running;
                }
                // signal the processing has been started
                // if the event has been disposed before, no problem            
                try {
                  // Set is called before the delegate runs, so WaitToStart returns as soon as
                  // execution has begun.
                  startedEvent.Set();

                } catch (System.ObjectDisposedException) { }

                // perform the call  with actual parameters                
                returnValue = action.DynamicInvoke(parameters);
              } finally {
                // isExecuted stays false if SignalProcessingFinished was already called during
                // execution, so that state is not moved backwards.
                var isExecuted = false;
                lock (this) {
                  // the state might have been changed to processing finished
                  // by a call of signal processing finished meanwhile
                  if (state != CallState.ProcessingFinished) {
                    state = CallState.ExecutionFinished;
                    isExecuted = true;
                  }
                }

                // Automatically free the result processing
                if (signalProcessingFinishedAuto && isExecuted) {
                  // Called outside the lock, because SignalProcessingFinished takes the lock
                  // itself and then sets the event.
                  SignalProcessingFinished();
                }
              }

            });
      }

      /// <summary>
      /// Signals that the return value has been being processed.
      /// </summary>
      public void SignalProcessingFinished() {
        // Repeated calls are ignored, so the automatic signal and a manual one do not conflict.
        lock (this) {
          // don't set it more than once
          if (state == CallState.ProcessingFinished) return;
          state = CallState.ProcessingFinished;
        }
        // if the event has been disposed before, no problem            
        try {
          // The event is set outside the lock so that threads woken by it can take the lock right
          // away.
          finishedEvent.Set();
        } catch (System.ObjectDisposedException) { }
      }

      /// <summary>
      /// Waits until the call has actually started executions, 
      /// </summary>
      public void WaitToStart() {
        // Blocks until the worker task has called Set; an exception here, such as from a disposed
        // event, ends the wait silently.
        try { startedEvent.WaitOne(); } catch { /* if the event has been disposed so be it */ ; }
      }

      /// <summary>
      /// Waits until the call has started, or until the timeout has elapsed.
      /// </summary>
      /// <param name="timeout">The maximum time to wait for this call</param>      
      public void WaitToStart(TimeSpan timeout) {
        try { startedEvent.WaitOne(timeout); } catch { /* if the event has been disposed so be it */ ; };
      }

      /// <summary>
      /// Waits until the call has finished execution 
      /// </summary> 
      public void WaitToFinishExecution() {
        // task.Wait rethrows the delegate's exception wrapped in an AggregateException; only
        // ObjectDisposedException is caught, so that exception reaches the caller.
        try { task.Wait(); } catch (ObjectDisposedException) { /* if the task has been disposed so be it */ };
      }

      /// <summary>
      /// Waits until the call has finished execution, or until the timeout has elapsed.
      /// </summary>
      /// <param name="timeout">The maximum time to wait for this call</param>      
      /// <returns><code>True</code> if the task was signalled to complete and 
      /// <code>false</code> if the timeout elapsed without signaling.
      /// </returns>
      public bool WaitToFinishExecution(TimeSpan timeout) {
        try {
          // Returns false on timeout. As in the untimed overload, only ObjectDisposedException is
          // caught, so an exception from the delegate reaches the caller.
          return task.Wait(timeout);
        } catch (ObjectDisposedException) { return false; }
      }

      /// <summary>
      /// Waits until the call has signalled to be processed, i.e. the result is being processed
      /// </summary> 
      public void WaitToProcessingFinished() {
        try { finishedEvent.WaitOne(); } catch { /* if the event has been disposed so be it */ };
      }

      /// <summary>
      /// Releases resrouces used from the call handler.
      /// </summary>
      public void Dispose() {
        // Disposing the events makes later Set calls throw ObjectDisposedException; the worker
        // code catches that and ignores it.
        this.startedEvent.Dispose();
        this.finishedEvent.Dispose();
      }

    }
  }
}
