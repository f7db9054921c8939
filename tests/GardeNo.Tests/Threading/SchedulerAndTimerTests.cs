using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GardeNo.Threading;
using Xunit;

namespace GardeNo.Tests.Threading
{
    public class SchedulerAndTimerTests
    {
        [Fact]
        public void SchedulerHasCapacityAgainAfterATaskRanInline()
        {
            var scheduler = new LimitedConcurrencyLevelTaskScheduler(1);
            var factory = new TaskFactory(scheduler);

            // A task that waits on a task it queued runs that one inline, taken back out of the queue.
            factory.StartNew(() => factory.StartNew(() => { }).Wait()).Wait();

            // AsyncExecutionScope.RunAsync waits on HasCapacity before it queues its next task.
            Assert.True(scheduler.HasCapacity.WaitOne(TimeSpan.FromSeconds(5)));
            Assert.True(scheduler.AllScheduled.WaitOne(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void TimerRestartedDuringATickTicksOnItsNewThreadOnly()
        {
            var timer = new SingleThreadTimer(TimeSpan.FromMilliseconds(20));
            var ticks = new List<int>();
            var firstTick = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            timer.Tick += t =>
            {
                lock (ticks) ticks.Add(Thread.CurrentThread.ManagedThreadId);
                if (!firstTick.IsSet)
                {
                    firstTick.Set();
                    release.Wait();
                }
            };

            timer.Start(true);
            Assert.True(firstTick.Wait(TimeSpan.FromSeconds(5)));
            timer.Stop();
            timer.Start(true);
            release.Set();
            Thread.Sleep(300);
            timer.Stop();

            // The first thread ends after its running tick; only the restarted thread goes on.
            lock (ticks)
            {
                Assert.Equal(1, ticks.Count(id => id == ticks[0]));
                Assert.True(ticks.Count > 1);
            }
        }
    }
}
