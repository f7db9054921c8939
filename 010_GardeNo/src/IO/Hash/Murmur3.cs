using System;
using System.IO;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.IO.Hash
{
    /// <summary>
    /// This class implements Austin Appleby's MurmurHash3_x64_128 algorithm in .NET.
    /// </summary>
    public class Murmur3: IHashAlgorithm
    {
        /// <summary>
        /// The size of blocks that are read internally.
        /// </summary>
        public const ulong READ_SIZE = 16;

        private readonly uint _seed;
        private ulong _length;
        private ulong _h1;
        private ulong _h2;
        private readonly byte[] _tail = new byte[READ_SIZE];
        private byte[] _hashBytes;
        private int _used;

        /// <summary>
        /// Creates a new instance of the murmur3 hashing algorithm.
        /// </summary>
        public Murmur3()
        {
            _seed = 0;
            Initialize();
        }

        /// <summary>
        /// Creates a new instance of the murmur3 hashing algorithm.
        /// </summary>
        /// <param name="seed">The seed.</param>
        public Murmur3(uint seed)
        {
            _seed = seed;
            Initialize();
        }

        // Mixing constants.
        private static ulong c1 = 0x87c37b91114253d5L;
        private static ulong c2 = 0x4cf5ad432745937fL;

        private void mixBody(ulong k1, ulong k2)
        {
            _h1 ^= mixKey1(k1);
            _h1 = _h1.RotateLeft(27);
            _h1 += _h2;
            _h1 = _h1*5 + 0x52dce729;

            _h2 ^= mixKey2(k2);
            _h2 = _h2.RotateLeft(31);
            _h2 += _h1;
            _h2 = _h2*5 + 0x38495ab5;
        }

        private static ulong mixKey1(ulong k1)
        {
            k1 *= c1;
            k1 = k1.RotateLeft(31);
            k1 *= c2;
            return k1;
        }

        private static ulong mixKey2(ulong k2)
        {
            k2 *= c2;
            k2 = k2.RotateLeft(33);
            k2 *= c1;
            return k2;
        }

        private static ulong fmix(ulong k)
        {
            k ^= k >> 33;
            k *= 0xff51afd7ed558ccdL;
            k ^= k >> 33;
            k *= 0xc4ceb9fe1a85ec53L;
            k ^= k >> 33;
            return k;
        }

        #region - IHashAlgorithm -

        /// <summary>
        /// Gets the hash for all the data written to the hasher.
        /// </summary>
        public byte[] Hash
        {
            get
            {
                if (_hashBytes == null)
                {
                    // Apply final xor and addition combinations.
                    _h1 ^= _length;
                    _h2 ^= _length;
                    _h1 += _h2;
                    _h2 += _h1;

                    // Finalization mix - force all bits of a hash block to avalanche.
                    _h1 = fmix(_h1);
                    _h2 = fmix(_h2);

                    _h1 += _h2;
                    _h2 += _h1;

                    _hashBytes = new byte[READ_SIZE];
                    Array.Copy(BitConverter.GetBytes(_h1), 0, _hashBytes, 0, 8);
                    Array.Copy(BitConverter.GetBytes(_h2), 0, _hashBytes, 8, 8);
                }
                return _hashBytes;
            }
        }

        /// <summary>
        /// Initializes the internal seed, length and tail.
        /// </summary>
        public void Initialize()
        {
            _h1 = _seed;
            _h2 = _seed;
            _length = 0;
            _hashBytes = null;
            _used = 0;
        }

        /// <summary>
        /// Compute bytes block.
        /// </summary>
        public void ComputeBlock(byte[] buffer, int offset, int length)
        {
            ArgumentChecker.CheckNotNull(buffer, "buffer");
            ArgumentChecker.CheckRange(offset, 0, buffer.Length, "offset");
            ArgumentChecker.CheckRange(length, 0, Int32.MaxValue, "length");

            // Data offset.
            var dataOffset = offset;
            var remaining = (ulong)Math.Min(length, buffer.Length - offset);

            //
            // Tail operation - if any bytes are carried over from the previous Write.
            //
            if (_used > 0)
            {
                // Didn't get enough bytes to complete the tail.
                if ((remaining < READ_SIZE) && (_used + (int)remaining < 16))
                {
                    var bytesWritten = (int)remaining;
                    Array.Copy(buffer, dataOffset, _tail, _used, bytesWritten);
                    _used += bytesWritten;
                    return;
                }

                // Copy part of the buffer to complete the tail.
                var toCopy = 16 - _used;
                Array.Copy(buffer, dataOffset, _tail, _used, toCopy);
                _used = 16;
                ComputeBlock();
                dataOffset += toCopy;
                remaining -= (ulong)toCopy;
            }

            //
            // Body.
            //
            while (remaining >= READ_SIZE)
            {
                // Compute block directly.
                var k1 = buffer.GetUInt64(dataOffset);
                dataOffset += 8;

                var k2 = buffer.GetUInt64(dataOffset);
                dataOffset += 8;

                _length += READ_SIZE;
                remaining -= READ_SIZE;

                mixBody(k1, k2);
            }

            // If we didn't end with a clean block, store the read bytes for the next time.
            if (remaining > 0)
            {
                var toStore = (int)remaining;

                // Enough bytes left to complete the tail.
                if (_used + toStore >= 16)
                {
                    var toCopy = 16 - _used;
                    Array.Copy(buffer, dataOffset, _tail, _used, toCopy);
                    _used = 16;
                    ComputeBlock();
                    toStore -= toCopy;
                }

                // Got some bytes left, but not enough to complete the tail... store inside instance.
                if (toStore > 0)
                {
                    Array.Copy(buffer, dataOffset, _tail, _used, toStore);
                    _used += toStore;
                }
            }
            else
            {
                _used = 0;
            }
        }

        private void ComputeBlock()
        {
            ArgumentChecker.CheckTrue(_used == 16, "Tail must be complete.");

            // Get blocks.
            var k1 = _tail.GetUInt64(0);
            var k2 = _tail.GetUInt64(8);

            // Switch out the length. Full 'READ_SIZE' bytes per single read.
            _length += READ_SIZE;

            mixBody(k1, k2);
            _used = 0;
        }

        /// <summary>
        /// Finishes the internal hash computation.
        /// </summary>
        public void FinishCompute()
        {
            // mix in the last few bytes.
            if (_used > 0)
            {
                // There's some leftover as the last block was not complete (smaller than a
                // R128 block).
                finishCompute(_tail, (ulong)_used, 0);
            }
        }

        private void buffered(byte[] buffer)
        {
            // Data offset
            var dataOffset = 0;
            var bufferLength = (ulong)buffer.Length;

            //
            // Body.
            //
            while (bufferLength >= READ_SIZE)
            {
                // Get blocks.
                var k1 = buffer.GetUInt64(dataOffset);
                dataOffset += 8;

                var k2 = buffer.GetUInt64(dataOffset);
                dataOffset += 8;

                _length += READ_SIZE;
                bufferLength -= READ_SIZE;

                mixBody(k1, k2);
            }

            // Finalization block.
            if (bufferLength > 0)
            {
                finishCompute(buffer, bufferLength, dataOffset);
            }
        }

        private void finishCompute(byte[] tail, ulong tailLength, int tailOffset)
        {
            // Create some blocks.
            ulong k1 = 0;
            ulong k2 = 0;

            _length += tailLength;

            // Switch out the amount of remaining bytes in the buffer for individual handling.
            switch (tailLength - 1)
            {
                case 14:
                    k2 ^= (ulong)tail[tailOffset + 14] << 48 ;
                    goto case 13;
                case 13:
                    k2 ^= (ulong)tail[tailOffset + 13] << 40;
                    goto case 12;
                case 12:
                    k2 ^= (ulong)tail[tailOffset + 12] << 32;
                    goto case 11;
                case 11:
                    k2 ^= (ulong)tail[tailOffset + 11] << 24;
                    goto case 10;
                case 10:
                    k2 ^= (ulong)tail[tailOffset + 10] << 16;
                    goto case 9;
                case 9:
                    k2 ^= (ulong)tail[tailOffset + 9] << 8;
                    goto case 8;
                case 8:
                    k2 ^= tail[tailOffset + 8];
                    goto case 7;
                case 7:
                    k1 ^= tail.GetUInt64(tailOffset);
                    break;
                case 6:
                    k1 ^= (ulong)tail[tailOffset + 6] << 48 ;
                    goto case 5;
                case 5:
                    k1 ^= (ulong)tail[tailOffset + 5] << 40;
                    goto case 4;
                case 4:
                    k1 ^= (ulong)tail[tailOffset + 4] << 32;
                    goto case 3;
                case 3:
                    k1 ^= (ulong)tail[tailOffset + 3] << 24;
                    goto case 2;
                case 2:
                    k1 ^= (ulong)tail[tailOffset + 2] << 16;
                    goto case 1;
                case 1:
                    k1 ^= (ulong)tail[tailOffset + 1] << 8;
                    goto case 0;
                case 0:
                    k1 ^= tail[tailOffset];
                    break;
                default:
                    throw new Exception("Something went wrong with remaining bytes calculation.");
            }

            _h1 ^= mixKey1(k1);
            _h2 ^= mixKey2(k2);
        }

        /// <summary>
        /// Finalizes the hash computation and retrieves the final hash for all written bytes.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns></returns>
        public byte[] ComputeHash(byte[] buffer)
        {
            ComputeBlock(buffer, 0, buffer.Length);

            FinishCompute();
            var ret = Hash;
            Initialize();
            return ret;
        }

        /// <summary>
        /// Computes the hash value for the specified region of the specified byte array.
        /// </summary>
        /// <param name="buffer">The input to compute the hash code for.</param>
        /// <param name="offset">The offset into the byte array from which to began using data.</param>
        /// <param name="count">The number of bytes to use to data.</param>
        /// <returns>Returns the hash code for the original inputted buffer.</returns>
        public byte[] ComputeHash(byte[] buffer, int offset, int count)
        {
            ComputeBlock(buffer, offset, count);

            FinishCompute();
            var ret = Hash;
            Initialize();
            return ret;
        }

        /// <summary>
        /// Computes the hash value for the specified stream.
        /// </summary>
        /// <param name="inputStream">This stream to use for data input.</param>
        /// <returns></returns>
        public byte[] ComputeHash(Stream inputStream)
        {
            const int size = 4096;
            var buffer = new byte[size];

            // Process the stream block per block.
            int len;
            do
            {
                len = inputStream.Read(buffer, 0, size);
                if (len > 0)
                {
                    ComputeBlock(buffer, 0, len);
                }
            }
            while (len > 0);

            FinishCompute();
            var ret = Hash;
            Initialize();
            return ret;
        }

        #endregion

        #region - IDisposable -

        /// <summary>
        /// Releases the resources associated with this service wrapper.
        /// </summary>
        public void Dispose()
        {
            Initialize();
        }

        #endregion
    }
}
