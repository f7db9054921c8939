/*
 * Checks that progress reported through a task's monitor scales to the task's recorded size, even
 * when that size exceeds two gigabytes.
 */
using GardeNo.Progress;
using GardeNo.Worker;
using GardeNo.Worker.Progress;
using Xunit;

namespace GardeNo.Tests.Worker
{
    public class ProgressCalculatorTests
    {
        [Fact]
        public void MonitorOfATaskAboveTwoGigabytesCountsItsWork()
        {
            const long size = 3L << 30; // a 3 GiB file
            var calculator = new WorkProgressCalculator(new MethodDelegateWorker("w", w => true));
            IWorkTask copy = calculator.RecordTask("copy", size);

            // 50 of 100 monitor units must become exactly half of 3,221,225,472 bytes, which is
            // 1,610,612,736. The total is above Int32.MaxValue, so the scaling has to keep long
            // precision.
            copy.CreateProgressMonitor().StartTask("step", 100).Worked(50);
            Assert.Equal(size / 2, copy.Work);
        }
    }
}
