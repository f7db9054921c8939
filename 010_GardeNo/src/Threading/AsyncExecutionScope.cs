/*
 * Runs delegates either on the calling thread or as tasks, keeps the started tasks in one list,
 * and reports their failures to whoever calls next. RunAsync starts a task through a TaskFactory
 * whose scheduler can be capped at MaxDegreeOfParallelism. RunSync first waits for every tracked
 * task, while RunSyncParallel runs at once alongside them. Every path wraps the delegate in an
 * ExecuteActionCaller and registers the configurable execute action and then ExecuteAction, which
 * publishes this scope as Current on the running thread. Faults from finished tasks surface on the
 * next RunAsync, Wait or Dispose, and the token in ParallelOptions is checked around the
 * synchronous runs.
 */
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace GardeNo.Threading {
  public class AsyncExecutionScope : IDisposable {
    /// <summary>
    /// Per thread, and set by ExecuteAction only while a delegate runs, so a delegate sees the
    /// scope that invoked it; the previous value is restored afterwards.
    /// </summary>
    [ThreadStatic]
    private static AsyncExecutionScope cur_async_exec_scope = null;

    public AsyncExecutionScope(ParallelOptions parallelOptions = null,
        Action<ExecuteActionCaller> executeAction = null) {
      // Without options, tasks go to Task.Factory and parallelism is left unlimited, since a fresh
      // ParallelOptions has MaxDegreeOfParallelism -1.
      if (parallelOptions == null) {
        this.paral_options = new ParallelOptions();
        this.task_fab = Task.Factory;
      } else {
        this.paral_options = parallelOptions;

        var sched = parallelOptions.TaskScheduler;
        // A positive limit replaces any scheduler given in the options with a
        // LimitedConcurrencyLevelTaskScheduler of that width; otherwise the given scheduler is
        // kept.
        if (parallelOptions.MaxDegreeOfParallelism > 0) {
          sched = new LimitedConcurrencyLevelTaskScheduler(parallelOptions.MaxDegreeOfParallelism);
        }

        this.task_fab = new TaskFactory(sched);
      }

      // Only the limited scheduler exposes a capacity handle. RunAsync blocks on it so the
      // scheduler's queue stays near the limit, and with any other scheduler the handle is null
      // and RunAsync never blocks.
      var taskScheduler = this.task_fab.Scheduler as LimitedConcurrencyLevelTaskScheduler;
      if (taskScheduler != null) {
        this.task_scheduler_limit_has_capacity = taskScheduler.HasCapacity;
      } else {
        this.task_scheduler_limit_has_capacity = null;
      }

      // When no custom action is given, ExecuteAction fills this slot too, so the caller chain
      // built by the Run methods then holds ExecuteAction twice.
      this.execute_action = executeAction == null ? ExecuteAction : executeAction;
    }

    public AsyncExecutionScope(int maxDegreeOfParallelism,
        Action<ExecuteActionCaller> executeAction = null)
      : this(new ParallelOptions {
        MaxDegreeOfParallelism = GetMaxDegreeOfParallelism(maxDegreeOfParallelism)
      }, executeAction) { }

    public static AsyncExecutionScope Current => cur_async_exec_scope;

    /// <summary>
    /// Non-positive values count back from the processor count, with a floor of 1. With 8
    /// processors, 0 gives 8, -2 gives 6 and -20 gives 1, while positive values pass through
    /// unchanged.
    /// </summary>
    public static int GetMaxDegreeOfParallelism(int maxDegreeOfParallelism) {
      if (maxDegreeOfParallelism <= 0) {
        return Math.Max(Environment.ProcessorCount + maxDegreeOfParallelism, 1);
      }

      return maxDegreeOfParallelism;
    }

    /// <summary>
    /// Disposing blocks until the tracked tasks finish and rethrows their faults, so a using block
    /// ends only after that work is done.
    /// </summary>
    public void Dispose() => Wait();

    public ParallelOptions ParallelOptions => this.paral_options;


    #region Private Methods
    private void ThrowIfCancellationRequested() {
      if (paral_options.CancellationToken.IsCancellationRequested) {
        throw new OperationCanceledException(paral_options.CancellationToken);
      }
    }

    /// <summary>
    /// Called with task_list already locked by RunAsync and Wait, so the nested lock re-enters. A
    /// single fault rethrows that task's own AggregateException after PreserveStackTrace is called
    /// on it; several faults are merged into one new AggregateException of all their inner
    /// exceptions.
    /// </summary>
    private void ThrowWhenAnyError() {
      lock (this.task_list) {
        var faultedTasks = task_list.Where(e => e.IsFaulted).ToArray();
        if (faultedTasks.Length == 1) {
          var faultedException = faultedTasks[0].Exception;

          faultedException.PreserveStackTrace();

          throw faultedException;
        } else if (faultedTasks.Length > 1) {
          throw new AggregateException(faultedTasks.SelectMany(e => e.Exception.InnerExceptions));
        }
      }
    }

    /// <summary>
    /// Makes this scope Current for the length of the call and restores the previous scope even
    /// when the delegate throws, so nested scopes unwind in order.
    /// </summary>
    private void ExecuteAction(ExecuteActionCaller caller) {
      var previousScope = cur_async_exec_scope;
      try {
        cur_async_exec_scope = this;

        caller.Action.DynamicInvoke(caller.Parameters);
      } catch (TargetInvocationException ex) {
        throw ex.InnerException;
      } finally {
        cur_async_exec_scope = previousScope;
      }
    }
    #endregion

    #region RunSync
    /// <summary>
    /// Runs the delegate on the calling thread only after every tracked async task has finished,
    /// and Wait raises their faults before the delegate starts. Cancellation is checked before and
    /// after the wait and after the call.
    /// </summary>
    public void RunSync(Delegate action, params object[] parameters) {
      ArgumentChecker.CheckNotNull(action, nameof(action));

      ThrowIfCancellationRequested();
      Wait();
      ThrowIfCancellationRequested();

      try {
        var caller = new ExecuteActionCaller(true, action, parameters);
        // The custom execute action is added ahead of the built-in ExecuteAction; InvokeNext then
        // starts the chain.
        caller.AddCaller(this.execute_action);
        caller.AddCaller<ExecuteActionCaller>(ExecuteAction);
        caller.InvokeNext();
      } catch (TargetInvocationException ex) {
        throw ex.InnerException;
      }

      ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Same as RunSync but without the Wait, so the delegate runs while tracked tasks may still be
    /// running, and their faults are not raised here.
    /// </summary>
    public void RunSyncParallel(Delegate action, params object[] parameters) {
      ArgumentChecker.CheckNotNull(action, nameof(action));

      ThrowIfCancellationRequested();

      try { 
        var caller = new ExecuteActionCaller(true, action, parameters);
        caller.AddCaller(this.execute_action);
        caller.AddCaller<ExecuteActionCaller>(ExecuteAction);
        caller.InvokeNext();
      } catch (TargetInvocationException ex) {
        throw ex.InnerException;
      }

      ThrowIfCancellationRequested();
    }
    #endregion

    #region RunAsync
    public void RunAsync(Delegate action, params object[] parameters) {
      // With a limited scheduler, this blocks the caller until the scheduler's queue drops below
      // the parallelism limit.
      if (this.task_scheduler_limit_has_capacity != null) {
        this.task_scheduler_limit_has_capacity.WaitOne();
      }

      // The task builds its own caller with Sync false. An exception escaping it faults the task
      // and is reported later by ThrowWhenAnyError. The scope's token is passed so that a token
      // already cancelled keeps the task from running.
      var task = this.task_fab.StartNew(() => {
        try {
          var caller = new ExecuteActionCaller(false, action, parameters);
          caller.AddCaller(this.execute_action);
          caller.AddCaller<ExecuteActionCaller>(ExecuteAction);
          caller.InvokeNext();
        } catch (TargetInvocationException ex) {
          throw ex.InnerException;
        }
      }, paral_options.CancellationToken);

      lock (this.task_list) {
        // Completed tasks are pruned on each call so the list holds only running, faulted or
        // cancelled tasks.
        this.task_list.RemoveAll(e => e.Status == TaskStatus.RanToCompletion);

        // Faults of earlier tasks are thrown to this caller, but the finally still records the new
        // task so a later Wait covers it.
        try {
          ThrowWhenAnyError();
        } finally {
          this.task_list.Add(task);
        }
      }
    } 

    public void Wait() {
      // The list lock is held for the whole wait, so RunAsync calls from other threads block until
      // Wait returns.
      lock (this.task_list) {
        this.task_list.RemoveAll(e => e.Status == TaskStatus.RanToCompletion);

        ThrowWhenAnyError();

        Task.WaitAll(this.task_list.Where(e => {
          // Inside a task, Task.CurrentId is that task's id. Leaving it out keeps a tracked task
          // that calls Wait from waiting on itself.
          if (Task.CurrentId != null) {
            return e.Id != Task.CurrentId.Value;
          }

          return true;
        }).ToArray());

        this.task_list.RemoveAll(e => e.Status == TaskStatus.RanToCompletion);

        ThrowWhenAnyError();
      }
    }
    #endregion

    #region RunSync wrappers
    /// <summary>
    /// Each typed wrapper packs its arguments into an object array, in parameter order, for the
    /// Delegate overload, which hands them to DynamicInvoke.
    /// </summary>
    public void RunSync(Action action) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSync(action, new object[] {  });
    }

    public void RunSync<T1>(Action<T1> action, T1 param1) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSync(action, new object[] { param1 });
    }

    public void RunSync<T1, T2>(Action<T1, T2> action, T1 param1, T2 param2) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSync(action, new object[] { param1, param2 });
    }

    public void RunSync<T1, T2, T3>(Action<T1, T2, T3> action, T1 param1, T2 param2,
        T3 param3) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSync(action, new object[] { param1, param2, param3 });
    }

    public void RunSync<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 param1,
        T2 param2, T3 param3, T4 param4) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSync(action, new object[] { param1, param2, param3, param4 });
    }

    public void RunSync<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 param1,
        T2 param2, T3 param3, T4 param4, T5 param5) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSync(action, new object[] { param1, param2, param3, param4, param5 });
    }
    #endregion

    #region RunSyncParallel wrappers
    public void RunSyncParallel(Action action) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSyncParallel(action, new object[] {  });
    }

    public void RunSyncParallel<T1>(Action<T1> action, T1 param1) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSyncParallel(action, new object[] { param1 });
    }

    public void RunSyncParallel<T1, T2>(Action<T1, T2> action, T1 param1, T2 param2) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSyncParallel(action, new object[] { param1, param2 });
    }

    public void RunSyncParallel<T1, T2, T3>(Action<T1, T2, T3> action, T1 param1, T2 param2,
        T3 param3) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSyncParallel(action, new object[] { param1, param2, param3 });
    }

    public void RunSyncParallel<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 param1,
        T2 param2, T3 param3, T4 param4) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSyncParallel(action, new object[] { param1, param2, param3, param4 });
    }

    public void RunSyncParallel<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action,
        T1 param1, T2 param2, T3 param3, T4 param4, T5 param5) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunSyncParallel(action, new object[] { param1, param2, param3, param4, param5 });
    }
    #endregion

    #region RunAsync wrappers
    /// <summary>
    /// The null check runs before the Delegate overload can block on scheduler capacity.
    /// </summary>
    public void RunAsync(Action action) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunAsync(action, new Object[] {  });
    }

    public void RunAsync<T1>(Action<T1> action, T1 param1) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunAsync(action, new Object[] { param1 });
    }

    public void RunAsync<T1, T2>(Action<T1, T2> action, T1 param1, T2 param2) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunAsync(action, new Object[] { param1, param2 });
    }

    public void RunAsync<T1, T2, T3>(Action<T1, T2, T3> action, T1 param1, T2 param2,
        T3 param3) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunAsync(action, new Object[] { param1, param2, param3 });
    }

    public void RunAsync<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 param1,
        T2 param2, T3 param3, T4 param4) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunAsync(action, new Object[] { param1, param2, param3, param4 });
    }

    public void RunAsync<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 param1,
        T2 param2, T3 param3, T4 param4, T5 param5) {
      ArgumentChecker.CheckNotNull(action, nameof(action));
      RunAsync(action, new Object[] { param1, param2, param3, param4, param5 });
    }
    #endregion


    /// <summary>
    /// Carries one call through the caller chain: the delegate, its arguments, and Sync, which is
    /// true for RunSync and RunSyncParallel and false for RunAsync.
    /// </summary>
    public class ExecuteActionCaller : AbstractRecursiveCaller {
      private readonly Boolean execute_sync;
      private readonly Delegate action;
      private readonly Object[] parameters;

      public ExecuteActionCaller(Boolean sync, Delegate action, params Object[] parameters) {
        this.execute_sync = sync;
        this.action = action;
        this.parameters = parameters;
      }

      public Boolean Sync => this.execute_sync;

      public Delegate Action => this.action;

      public Object[] Parameters => this.parameters;
    }
    
    
    private readonly ParallelOptions paral_options;
    private readonly Action<ExecuteActionCaller> execute_action;

    /// <summary>
    /// Holds tasks started by RunAsync that have not yet been pruned as completed; every access
    /// locks the list itself.
    /// </summary>
    private readonly List<Task> task_list = new List<Task>();
    private readonly TaskFactory task_fab;
    /// <summary>
    /// Null unless the scheduler is a LimitedConcurrencyLevelTaskScheduler.
    /// </summary>
    private readonly WaitHandle task_scheduler_limit_has_capacity;
  }
}
