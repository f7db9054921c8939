/*
 * Timer that raises Tick repeatedly on one background thread per Start, waiting Interval between
 * ticks on this object's monitor. Stop and FireImmediately change flags under the lock and pulse
 * the monitor, which wakes SuspendThread early. A generation number taken at Start lets a thread
 * left over from an earlier Start notice it is stale and exit, so after Stop and a quick restart
 * only the newest thread ticks.
 */
using GardeNo.Utilities;

using System;
using System.Threading;

namespace GardeNo.Threading {
  public class SingleThreadTimer {
    public SingleThreadTimer(TimeSpan interval, Boolean isExcludeTickInterval = false)
        : this(null, interval, isExcludeTickInterval) { }

    public SingleThreadTimer(String name, TimeSpan interval, Boolean isExcludeTickInterval = false) {
      ArgumentChecker.CheckTrue(interval.Ticks > 0, nameof(interval));

      lock (timer_locker) {
        timer_count++;

        if (name == null) {
          // Unnamed timers get the type name and a count shared by all timers, so the third timer
          // created, named or not, would be SingleThreadTimer[3].
          name = string.Format("{0}[{1}]", GetType().Name, timer_count);
        }
      }

      this.Name = name;
      this.Interval = interval;
      this.IsExcludeTickInterval = isExcludeTickInterval;
    }


    public event Action<SingleThreadTimer> Tick;

    public String Name { get; }
    public TimeSpan Interval { get; }
    public Boolean IsExcludeTickInterval { get; }

    public DateTime StartTime {
      get {
        lock (this) {
          return this.start_time;
        }
      }
    }
    
    public Int64 IntervalCount {
      get {
        lock (this) {
          return this.tick_count;
        }
      }
    }

    public Boolean IsRunning {
      get {
        lock (this) {
          return this.is_running;
        }
      }
    }

    public Boolean IsWaiting {
      get {
        lock (this) {
          return this.is_waiting;
        }
      }
    }

    public void Start(Boolean fireImmediately = false) {
      Int64 generation;
      lock (this) {
        if (this.is_running) {
          throw new IllegalStateException("already running");
        }

        this.start_time = DateTime.Now;
        this.tick_count = 0;
        this.is_running = true;
        generation = ++this.run_generation;
      }

      var thread = Thread.CurrentThread.CreateSubThread<Boolean>(this.Name, fire_immediately => {
            var loop = true;

            TimeSpan elapsed = TimeSpan.Zero;
            while (loop) {
              if (!fire_immediately) {
                if (this.IsExcludeTickInterval) {
                  SuspendThread(this.Interval);
                } else {
                  // Subtracting the last tick's duration keeps ticks about one Interval apart.
                  // With an interval of 1s and a tick of 300ms, the thread waits 700ms; a tick
                  // longer than Interval leaves no wait.
                  var sleep = this.Interval.Subtract(elapsed);

                  if (sleep.Ticks > 0) {
                    SuspendThread(sleep);
                  }
                }
              } else {
                fire_immediately = false;
              }

              lock (this) {
                // Checked after waking, so a Stop during the wait, or a newer Start, ends this
                // thread without another tick.
                loop = this.is_running && this.run_generation == generation;

                if (loop) {
                  this.tick_count++;
                }
              }

              if (loop) {
                var start = DateTime.Now;
                OnTimerTick();
                elapsed = DateTime.Now.Subtract(start);
              } else {
                elapsed = TimeSpan.Zero;
              }
            }
          }, fireImmediately);
      thread.IsBackground = true;
      thread.Start();
    }

    public void Stop() {
      lock (this) {
        this.is_running = false;
        Monitor.PulseAll(this);
      }
    }

    public void FireImmediately() {
      lock (this) {
        this.fire_immediately = true;
        Monitor.PulseAll(this);
      }
    }
        

    protected virtual void SuspendThread(TimeSpan timeSpan) {
      DateTime start = DateTime.Now;
      lock (this) {
        try {
          this.is_waiting = true;
          TimeSpan remaining;
          // Monitor.Wait can return early on a pulse, so the remaining time is recomputed from
          // start on each pass until it runs out, Stop clears is_running, or FireImmediately sets
          // the flag.
          while (this.is_running && (!this.fire_immediately) && (remaining = timeSpan.Subtract(DateTime.Now.Subtract(start))).Ticks > 0) {
            Monitor.Wait(this, remaining);
          }
        } finally {
          this.is_waiting = false;
          // Clearing here uses up a FireImmediately request; a request made while a tick runs ends
          // the next wait at once.
          this.fire_immediately = false;
        }
      }
    }

    protected virtual void OnTimerTick() {
      var tick = Tick;
      if (tick != null) {
        tick.Invoke(this);
      }
    }



    private static readonly object timer_locker = new object();
    private static int timer_count = 0;

    private Boolean is_running;
    private Int64 run_generation;
    private Boolean is_waiting;
    private Boolean fire_immediately;
    /// <summary>
    /// Before the first Start, IntervalCount reads -1 and StartTime reads DateTime.MaxValue.
    /// </summary>
    private Int64 tick_count = -1;
    private DateTime start_time = DateTime.MaxValue;
  }
}
