/*
 * Checks that a DifferenceOperationView with nothing recorded reports zero for both averages and
 * for its size-per-time rate, instead of throwing.
 */
using System;
using GardeNo.Worker.Statistics;
using Xunit;

namespace GardeNo.Tests.Worker
{
    public class DifferenceOperationViewTests
    {
        [Fact]
        public void AFreshViewYieldsZeroAveragesInsteadOfThrowing()
        {
            var view = new DifferenceOperationView("FileCopy");

            Assert.Equal(TimeSpan.Zero, view.AverageDurationPerCount);
            Assert.Equal(TimeSpan.Zero, view.AverageDurationPerSize);
            Assert.Equal(0UL, view.GetAverageSizePerTime(TimeSpan.FromSeconds(1)));
        }
    }
}
