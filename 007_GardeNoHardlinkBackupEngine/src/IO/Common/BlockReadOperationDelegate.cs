namespace GardeNo.HardlinkBackup.Engine.IO.Common
{
    using GardeNo.Progress;

    /// <summary>
    /// External method for API tasks
    /// </summary>
    /// <param name="bufferNumber"></param>
    /// <param name="readFilePosition"></param>
    /// <param name="buffer"></param>
    /// <param name="progressMonitor"></param>
    public delegate void BlockReadOperationDelegate(int bufferNumber, long readFilePosition, byte[] buffer, int bufferLength, IProgressMonitor progressMonitor);
}
