/*
 * A read buffer handed to a ProcessBufferDelegate, with its number, file offset, bytes and length.
 * Processing ends through FinishProcessing, or through CancelProcessing with an optional
 * exception.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.IO
{
    public delegate void ProcessBufferDelegate(IReadBuffer readBuffer);

    public interface IReadBuffer
    {
        int BufferNumber { get; }
        long FileOffset { get; }
        byte[] Buffer { get; }
        int BufferLength { get; }

        void FinishProcessing();
        void CancelProcessing(Exception exception = null);
    }
}
