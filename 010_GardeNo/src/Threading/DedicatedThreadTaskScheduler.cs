/*
 * Task scheduler that runs queued tasks one at a time, in queue order, on a single background
 * thread it owns. Inline execution is allowed only on that thread. Dispose stops accepting tasks,
 * lets the thread drain the queue and then waits for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GardeNo.Threading {
  public sealed class DedicatedThreadTaskScheduler : TaskScheduler, IDisposable {
    private Thread thread;
    private BlockingCollection<Task> tasks = new BlockingCollection<Task>();
    
    public DedicatedThreadTaskScheduler() {
      this.thread = new Thread(() => {
        foreach (Task t in this.tasks.GetConsumingEnumerable()) {
          TryExecuteTask(t);
        }
      });

      this.thread.IsBackground = true;
      this.thread.Start();
    }

    protected override void QueueTask(Task task) {
      this.tasks.Add(task);
    }

    protected override Boolean TryExecuteTaskInline(Task task, Boolean taskWasPreviouslyQueued) {
      if (Thread.CurrentThread != this.thread) {
        return false;
      }

      return TryExecuteTask(task);
    }

    public override Int32 MaximumConcurrencyLevel => 1;

    protected override IEnumerable<Task> GetScheduledTasks() {
      return this.tasks.ToArray();
    }

    public void Dispose() {
      if (this.thread != null) {
        // Tasks already queued still run before Join returns; a QueueTask call after this point
        // throws because adding is complete.
        this.tasks.CompleteAdding();
        this.thread.Join();

        this.tasks.Dispose();
        this.tasks = null;

        this.thread = null;
      }
    }
  }
}
