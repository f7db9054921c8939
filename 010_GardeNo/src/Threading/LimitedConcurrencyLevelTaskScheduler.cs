/*
 * Task scheduler that runs queued tasks on thread-pool threads while never using more than the
 * given number of pool work items at once. Each work item drains the shared linked list until it
 * is empty, and QueueTask starts a new work item only while fewer than the limit are active. Two
 * events report queue state to callers: HasCapacity is cleared while the queue holds at least the
 * limit, and AllScheduled is cleared until the queue has been emptied.
 */
using GardeNo.Utilities;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GardeNo.Threading {
  public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler {
    public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism) {
      ArgumentChecker.CheckRange(maxDegreeOfParallelism, 1, int.MaxValue, nameof(maxDegreeOfParallelism));

      this.main_max_degree_of_parallelism = maxDegreeOfParallelism;
    }

    public WaitHandle HasCapacity => this.task_has_capacity;
    public WaitHandle AllScheduled => this.task_all_scheduled;

    public sealed override int MaximumConcurrencyLevel => this.main_max_degree_of_parallelism;

    protected sealed override void QueueTask(Task task) {
      lock (this.list) {
        this.list.AddLast(task);

        // A worker decrements the counter only under this same lock, when it finds the list empty,
        // so a task added here is either picked up by a running worker or gets a new one. With
        // limit 2, the first two calls start two workers and a third only queues.
        if (this.delegates_queued_or_running < this.main_max_degree_of_parallelism) {
          this.delegates_queued_or_running++;

          NotifyThreadPoolOfPendingWork();
        }

        if (this.list.Count >= this.main_max_degree_of_parallelism) {
          this.task_has_capacity.Reset();
        }

        this.task_all_scheduled.Reset();
      }
    }

    private void NotifyThreadPoolOfPendingWork() {
      ThreadPool.UnsafeQueueUserWorkItem(_ => {
        // Marks this pool thread so that TryExecuteTaskInline can run tasks inline on it; the flag
        // is per thread and is cleared when the worker leaves.
        is_worker_thread = true;

        try {
          while (true) {
            Task item;
            lock (this.list) {
              if (this.list.Count == 0) {
                this.delegates_queued_or_running--;
                break;
              }

              item = this.list.First.Value;

              this.list.RemoveFirst();

              if (this.list.Count < this.main_max_degree_of_parallelism) {
                this.task_has_capacity.Set();
              }

              if (this.list.Count <= 0) {
                this.task_all_scheduled.Set();
              }
            }

            TryExecuteTask(item);
          } 
        } finally {
          is_worker_thread = false;
        }
      }, null);
    }

    protected sealed override Boolean TryExecuteTaskInline(Task task, Boolean taskWasPreviouslyQueued) {
      if (!is_worker_thread) {
        return false;
      }

      // A queued task must come off the list first, or a worker would run it a second time.
      if (taskWasPreviouslyQueued) {
        return TryDequeue(task) && TryExecuteTask(task);
      } else {
        return TryExecuteTask(task);
      }
    }

    protected sealed override bool TryDequeue(Task task) {
      lock (this.list) {
        if (!this.list.Remove(task)) {
          return false;
        }

        if (this.list.Count < this.main_max_degree_of_parallelism) {
          this.task_has_capacity.Set();
        }

        if (this.list.Count <= 0) {
          this.task_all_scheduled.Set();
        }

        return true;
      }
    }

    protected sealed override IEnumerable<Task> GetScheduledTasks() {
      var lockTaken = false;

      try {
        Monitor.TryEnter(this.list, ref lockTaken);

        if (lockTaken) {
          return this.list;
        } else {
          throw new System.NotSupportedException();
        }
      } finally {
        if (lockTaken) {
          Monitor.Exit(this.list);
        }
      }
    }
        

    [ThreadStatic]
    private static bool is_worker_thread;

    private readonly LinkedList<Task> list = new LinkedList<Task>();
    private readonly int main_max_degree_of_parallelism;
    private readonly ManualResetEvent task_has_capacity = new ManualResetEvent(true);
    private readonly ManualResetEvent task_all_scheduled = new ManualResetEvent(true);

    private int delegates_queued_or_running = 0;
  }
}
