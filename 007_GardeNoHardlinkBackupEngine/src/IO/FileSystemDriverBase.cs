using System;

using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// Operation that processes a block of data read from a file.
    /// </summary>
    public delegate void BlockReadOperationDelegate(int bufferNumber, long readFilePosition, byte[] buffer, int bufferLength, GardeNo.Progress.IProgressMonitor progressMonitor);


    /// <summary>
    /// Operation that supplies a block of data for the given buffer index.
    /// </summary>
    public delegate byte[] GetBlockOperationDelegate(int bufferIndex, out int bufferLength, GardeNo.Progress.IProgressMonitor progressMonitor);
}
