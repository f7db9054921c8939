/*
 * Declares a disposable checksum hash. It can be fed block by block and then finished, or it can
 * hash a buffer, a slice or a stream in one call.
 */
using System;
using System.IO;

namespace GardeNo.IO.Hash
{
    /// <summary>Hash algorithm for computing checksums.</summary>
    public interface IHashAlgorithm : IDisposable
    {
        byte[] Hash { get; }
        void Initialize();
        void ComputeBlock(byte[] buffer, int offset, int length);
        void FinishCompute();
        byte[] ComputeHash(byte[] buffer);
        byte[] ComputeHash(byte[] buffer, int offset, int count);
        byte[] ComputeHash(Stream inputStream);
    }
}
