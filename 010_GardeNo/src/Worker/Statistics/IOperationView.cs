/*
 * Exposes figures for one or more named operations, backed by an OperationStatisticsTO. They cover
 * counts, errors, size and total duration, plus averages per count, per size and per second.
 * INotifyPropertyChanged lets bound views refresh when the figures change.
 */
namespace GardeNo.Worker.Statistics
{
    using System; // TimeSpan
    using System.ComponentModel; // INotifyPropertyChanged

    public interface IOperationView : INotifyPropertyChanged
    {
        OperationStatisticsTO Statistics { get; }

        String[] Operations { get; }
        UInt64 Count { get; }
        UInt64 ErrorCount { get; }
        UInt64 Size { get; }
        TimeSpan Duration { get; }
        TimeSpan AverageDurationPerCount { get; }
        TimeSpan AverageDurationPerSize { get; }
        Double AverageSizePerSecond { get; }
        Double AverageCountPerSecond { get; }
        UInt64 GetAverageSizePerTime(TimeSpan time);
    }
}
