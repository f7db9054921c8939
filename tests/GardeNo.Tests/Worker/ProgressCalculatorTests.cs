using GardeNo.Progress;
using GardeNo.Worker;
using GardeNo.Worker.Progress;
using Xunit;

namespace GardeNo.Tests.Worker
{
    public class ProgressCalculatorTests
    {
        private static IWorker NewWorker() => new MethodDelegateWorker("w", w => true);

        /// <summary>Reports the ratios through a monitor task of 100 units.</summary>
        private static void Report(IProgressMonitor monitor, params long[] steps)
        {
            IProgressMonitorTask task = monitor.StartTask("step", 100);
            foreach (long step in steps)
                task.Worked(step);
        }

        [Fact]
        public void MonitorOfATaskAboveTwoGigabytesCountsItsWork()
        {
            const long size = 3L << 30; // a 3 GiB file
            var calculator = new WorkProgressCalculator(NewWorker());
            IWorkTask copy = calculator.RecordTask("copy", size);

            Report(copy.CreateProgressMonitor(), 50);
            Assert.Equal(size / 2, copy.Work);
        }
    }
}
