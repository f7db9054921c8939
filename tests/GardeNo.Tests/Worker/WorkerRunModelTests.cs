/*
 * Exercises the worker composition model: a SequentialWorker runs its children one after another,
 * a ParallelWorker runs them concurrently, and each reports a combined WorkerState. A private Step
 * worker appends its name to a shared log and then runs an optional body, and most tests assert
 * that log's order. The mode arguments passed to Add decide which children still run after an
 * earlier failure. PauseRequested makes a running step see a stop request, return unfinished, and
 * be called again on resume, and Abort ends the run with the remaining child marked Failed. The
 * last tests cover the error protocol's threshold and how two states combine into one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GardeNo.Worker;
using GardeNo.Worker.Error;
using Xunit;
using Mode = GardeNo.Worker.ParentSettings.WorkerExecutionMode;

namespace GardeNo.Tests.Worker
{
    public class WorkerRunModelTests
    {
        /// <summary>Child worker: logs each Work call, then runs the given step (default: done).</summary>
        private class Step : AbstractSimpleWorker
        {
            private readonly List<string> _log;
            private readonly Func<Step, bool> _work;

            public Step(string name, List<string> log, Func<Step, bool> work = null) : base(name)
            {
                _log = log;
                _work = work;
            }

            /// <summary>
            /// Public wrapper over the protected stop check, so step bodies passed as lambdas can
            /// poll it.
            /// </summary>
            public bool StopRequested => CheckIsStopRequested();

            protected override bool Work()
            {
                // Locked because parallel children append to the same log from different threads.
                lock (_log) _log.Add(Name);
                // With no body the step counts as done. A body returning false leaves the work
                // unfinished, which the pause test relies on.
                return _work == null || _work(this);
            }
        }

        /// <summary>
        /// Expression-bodied throw, so a step using it always fails with an exception instead of
        /// returning.
        /// </summary>
        private static bool Fail(Step s) => throw new InvalidOperationException("step failed");

        /// <summary>
        /// Polls every 10 ms and fails the test after 20 seconds, so a hang in the code under test
        /// shows up as an assertion instead of a stuck test run.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void SequentialRunsChildrenInOrder()
        {
            var log = new List<string>();
            var seq = new SequentialWorker<IWorker>("seq");
            seq.Add(new Step("a", log));
            // A MethodDelegateWorker is mixed in, showing that the sequence runs any IWorker in
            // order and not only Step.
            seq.Add(new MethodDelegateWorker("b", w => { log.Add("b"); return true; }));
            seq.Add(new Step("c", log));

            Assert.True(seq.Run(true));
            Assert.Equal(new[] { "a", "b", "c" }, log);
            Assert.Equal(WorkerState.FinishedSuccessful, seq.WorkerState);
        }

        [Fact]
        public void ParallelRunsChildrenAtTheSameTime()
        {
            var log = new List<string>();
            // A barrier of two means each step blocks until the other arrives. Run one after
            // another, the first would wait 10 seconds and throw the TimeoutException.
            var barrier = new Barrier(2);
            Func<Step, bool> meet = s => barrier.SignalAndWait(TimeSpan.FromSeconds(10)) ? true : throw new TimeoutException();
            var par = new ParallelWorker<IWorker>("par");
            // Add returns the child it was given, so the test can inspect that child's state
            // afterwards.
            var a = par.Add(new Step("a", log, meet));
            var b = par.Add(new Step("b", log, meet));

            Assert.True(par.Run(true));
            Assert.Equal(WorkerState.FinishedSuccessful, a.WorkerState);
            Assert.Equal(WorkerState.FinishedSuccessful, b.WorkerState);
            Assert.Equal(WorkerState.FinishedSuccessful, par.WorkerState);
        }

        [Fact]
        public void ExecutionModeDecidesWhatFollowsAFailure()
        {
            var log = new List<string>();
            var seq = new SequentialWorker<IWorker>("seq");
            seq.Add(new Step("a", log, Fail));
            // Both mode arguments are Transparent; the expected log shows this child still runs
            // after a's failure.
            seq.Add(new Step("final", log), Mode.Transparent, Mode.Transparent);
            // Added without modes: after the failure it never runs and stays in Init.
            var skipped = seq.Add(new Step("skipped", log));
            // Execute modes make this child run after the failure as well.
            seq.Add(new Step("cleanup", log), Mode.Execute, Mode.Execute);

            // Run still returns true here; the failure shows only in the FinishedWithErrors state.
            Assert.True(seq.Run(true));
            Assert.Equal(new[] { "a", "final", "cleanup" }, log);
            Assert.Equal(WorkerState.Init, skipped.WorkerState);
            Assert.Equal(WorkerState.FinishedWithErrors, seq.WorkerState);
        }

        [Fact]
        public void FailedChildWithoutFollowUpFailsTheSequence()
        {
            var log = new List<string>();
            var seq = new SequentialWorker<IWorker>("seq");
            var a = seq.Add(new Step("a", log, Fail));
            seq.Add(new Step("b", log));

            seq.Run(true);
            Assert.Equal(new[] { "a" }, log);
            Assert.Equal(WorkerState.Failed, a.WorkerState);
            Assert.Equal(WorkerState.Failed, seq.WorkerState);
            // The child's exception reaches the parent's protocol wrapped as a
            // SubWorkerFailedException.
            Assert.Contains(seq.ErrorProtocol.ErrorEntries, e => e.Exception is SubWorkerFailedException);
        }

        [Fact]
        public void StopPausesTheSequenceAndResumeContinuesIt()
        {
            var log = new List<string>();
            int calls = 0;
            var seq = new SequentialWorker<IWorker>("seq");
            // first call waits for the stop request and returns unfinished, the second one completes
            seq.Add(new Step("a", log, s =>
            {
                // The counter is incremented atomically because the test thread reads it too. Only
                // the first call waits; later calls finish at once.
                if (Interlocked.Increment(ref calls) > 1) return true;
                WaitUntil(() => s.StopRequested);
                return false;
            }));
            seq.Add(new Step("b", log));

            // Run on its own thread so the test thread can set the pause request and watch the
            // state change.
            var thread = new Thread(() => seq.Run(false));
            thread.Start();
            WaitUntil(() => calls == 1);
            // The pause request makes a's StopRequested true, so a returns unfinished and the
            // sequence settles in Paused before b starts.
            seq.PauseRequested.SetValue(true);
            WaitUntil(() => seq.WorkerState == WorkerState.Paused);
            Assert.Equal(new[] { "a" }, log);

            // Clearing the request resumes the run: a is called a second time and succeeds, then b
            // runs, giving "a", "a", "b".
            seq.PauseRequested.SetValue(false);
            Assert.True(thread.Join(TimeSpan.FromSeconds(20)));
            Assert.Equal(new[] { "a", "a", "b" }, log);
            Assert.Equal(WorkerState.FinishedSuccessful, seq.WorkerState);
        }

        [Fact]
        public void AbortEndsTheRunningChildAndSkipsTheRest()
        {
            var log = new List<string>();
            var seq = new SequentialWorker<IWorker>("seq");
            var a = seq.Add(new Step("a", log, s =>
            {
                // The loop only ends through the exception that StopRequested throws after Abort.
                while (true)
                {
                    var ignored = s.StopRequested; // throws once aborted
                    Thread.Sleep(10);
                }
            }));
            // Even with Execute modes, b does not run after the abort and ends Failed.
            var b = seq.Add(new Step("b", log), Mode.Execute, Mode.Execute);

            bool result = false;
            var thread = new Thread(() => result = seq.Run(true));
            thread.Start();
            // Waits for a's log entry so that Abort reaches a child that is already running.
            WaitUntil(() => log.Count == 1);
            seq.Abort("test");

            Assert.True(thread.Join(TimeSpan.FromSeconds(20)));
            // Run returns true even after an abort; the outcome is read from the Failed states
            // instead.
            Assert.True(result);
            Assert.Equal(new[] { "a" }, log);
            Assert.Equal(WorkerState.Failed, a.WorkerState);
            Assert.Equal(WorkerState.Failed, b.WorkerState);
            Assert.Equal(WorkerState.Failed, seq.WorkerState);
        }

        [Fact]
        public void AnErrorProtocolWithThresholdZeroStoresTheFirstErrorAsTooMuchErrors()
        {
            // With a threshold of 0, the first error already exceeds the limit, so the single
            // stored entry is a TooMuchErrorsException and not the original exception.
            var protocol = new ErrorProtocol(0);
            protocol.Add(ErrorSeverity.Error, new InvalidOperationException("first"));
            Assert.IsType<TooMuchErrorsException>(protocol.ErrorEntries.Single().Exception);
        }

        [Theory]
        [InlineData(WorkerState.Failed, WorkerState.Init, WorkerState.Failed)]
        [InlineData(WorkerState.FinishedSuccessful, WorkerState.Init, WorkerState.FinishedSuccessful)]
        [InlineData(WorkerState.Init, WorkerState.Failed, WorkerState.Failed)]
        [InlineData(WorkerState.Failed, WorkerState.Running, WorkerState.Running)]
        public void SummaryStatePrefersAnyWorkStateOverTheInitialOne(WorkerState state, WorkerState other, WorkerState expected)
        {
            // In the expected rows, any non-Init state wins over Init from either side, and
            // Running wins over Failed.
            Assert.Equal(expected, state.ActiveState(other));
        }
    }
}
