namespace GardeNo.Worker.WorkItem
{
    /// <summary>
    /// How the items in a container are executed.
    /// </summary>
    public enum WorkItemExecutionMode
    {
        Serial = 0,
        SerialParallel = 1,
        Parallel,
        // Names the engine's workers use: wait for all running items / run beside them / run in the background.
        SyncAll = Serial, AsyncWorkSingle = SerialParallel, AsyncWorkAll = Parallel
    }
}
