using GardeNo.Worker;
using GardeNo.Worker.Progress;
using GardeNo.Worker.Statistics;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
    /// <summary>The status of one backup worker as the progress texts read it (${Progress...}, ${Statistics...}).</summary>
    public sealed class BackupProgressInfo
    {
        public WorkerStatus Status { get; private set; }

        public IProgress Progress => Status?.Progress;

        public OperationStatisticsTO Statistics => Status?.OperationStatistics;

        public void Update(WorkerStatus status)
        {
            Status = status;
        }
    }
}
