namespace GardeNo.Worker.WorkItem
{
    /// <summary>
    /// How the items in a container are executed.
    /// </summary>
    public enum WorkItemExecutionMode
    {
        Serial = 0,
        SerialParallel = 1,
        Parallel
    }
}
