/*
 * Callbacks a worker session sends to its client for state changes, recorded errors and changes in
 * cancel availability, each marked FireAndForget.
 */
using GardeNo.Net;
using GardeNo.Worker;
using GardeNo.Worker.Error;

namespace GardeNo.HardlinkBackup.Engine.Service;

public interface IWorkerSessionCallback : ISessionCallback {
    [FireAndForget]
    void WorkerStateChanged(WorkerState workerState);

    [FireAndForget]
    void RecordErrorEntry(ErrorEntry errorEntry);

    [FireAndForget]
    void CancelEnabledChanged(bool enableCancel);
}
