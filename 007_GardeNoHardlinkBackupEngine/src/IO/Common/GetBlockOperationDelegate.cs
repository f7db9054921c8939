namespace GardeNo.HardlinkBackup.Engine.IO.Common
{
    using GardeNo.Progress;

    /// <summary>
    /// External method for API tasks
    /// </summary>
    /// <param name="bufferIndex"></param>
    /// <param name="progressMonitor"></param>
    /// <param name="bufferLength">Length of written buffer.</param>    
    public delegate byte[] GetBlockOperationDelegate(int bufferIndex, out int bufferLength, IProgressMonitor progressMonitor);
}
