/*
 * Internal buffer slot: it reports its BufferState, reads a given length from a stream, and
 * returns its filled length.
 */
using System.IO;

namespace GardeNo.HardlinkBackup.Engine.IO
{
    internal interface IBufferSlot
    {
        BufferState GetState();
        bool Read(Stream stream, int length);
        int GetLength();
    }
}
