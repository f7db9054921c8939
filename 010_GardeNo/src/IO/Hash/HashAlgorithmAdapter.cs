using System;
using System.IO;
using System.Security.Cryptography;
using GardeNo.Utilities;

namespace GardeNo.IO.Hash
{
    /// <summary>
    /// Defines a concrete type that allows you to access any <see cref="HashAlgorithm"/>s as a <see cref="IHashAlgorithm"/>.
    /// </summary>
    public class HashAlgorithmAdapter: IHashAlgorithm
    {
        private readonly HashAlgorithm _hashAlgorithm;
        private static readonly byte[] _ZeroBlock = new byte[0];

        /// <summary>
        /// Constructs and initializes a new instance of the <see cref="HashAlgorithmAdapter"/> class.
        /// </summary>
        /// <param name="hashAlgorithm">The <see cref="HashAlgorithm"/> wrapped by this wrapper.</param>
        public HashAlgorithmAdapter(HashAlgorithm hashAlgorithm)
        {
            ArgumentChecker.CheckNotNull(hashAlgorithm, "hashAlgorithm");
            _hashAlgorithm = hashAlgorithm;
        }

        /// <summary>
        /// Constructs a new <see cref="HashAlgorithmAdapter"/> instance initialized with the <see cref="HashAlgorithm"/>.
        /// </summary>
        /// <param name="hashAlgorithm">The <see cref="HashAlgorithm"/> wrapped by this wrapper.</param>
        /// <returns>One instance of the <see cref="HashAlgorithmAdapter"/> class for the <see cref="HashAlgorithm"/></returns>
        public static HashAlgorithmAdapter FromHashAlgorithm(HashAlgorithm hashAlgorithm)
        {
            return new HashAlgorithmAdapter(hashAlgorithm);
        }

        #region - IDisposable -

        /// <summary>
        /// Releases the resources associated with this service wrapper.
        /// </summary>
        public void Dispose()
        {
            _hashAlgorithm.Dispose();
        }

        #endregion

        #region - Properties -

        /// <summary>
        /// Wrapped <see cref="HashAlgorithm"/>.
        /// </summary>
        public HashAlgorithm HashAlgorithm
        { 
            get { return _hashAlgorithm; }
        }

        /// <summary>
        /// The hash to use when you're done hashing data.
        /// </summary>
        /// <returns>The hash value to use when you've done hashing.</returns>
        public byte[] Hash
        {
            get { return _hashAlgorithm.Hash; }
        }

        #endregion

        #region - Computating -


        /// <summary>
        /// Initializes an <see cref="HashAlgorithm"/> class instance.
        /// </summary>
        public void Initialize()
        {
            _hashAlgorithm.Initialize();
        }

        /// <summary>
        /// Adds data to be computed for the hash code.
        /// </summary>
        /// <param name="buffer">The byte array to use as data.</param>
        /// <param name="offset">The offset into the byte array from which to begin using data.</param>
        /// <param name="length">The number of bytes in the byte array to use as data.</param>
        public void ComputeBlock(byte[] buffer, int offset, int length)
        {
            _hashAlgorithm.TransformBlock(buffer, offset, length, buffer, offset);
        }

        /// <summary>
        /// Finalizes compute data from the current instance of an <see cref="HashAlgorithm"/> class.
        /// </summary>
        public void FinishCompute()
        {
            _hashAlgorithm.TransformFinalBlock(_ZeroBlock, 0, 0);
        }

        /// <summary>
        /// Computes the hash value for the specified byte array.
        /// </summary>
        /// <param name="buffer">The input to compute the hash code for.</param>
        /// <returns>Returns the hash code for the original inputted buffer.</returns>
        public byte[] ComputeHash(byte[] buffer)
        {
            return _hashAlgorithm.ComputeHash(buffer);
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
            return _hashAlgorithm.ComputeHash(buffer, offset, count);
        }

        /// <summary>
        /// Computes the hash value for the specified stream.
        /// </summary>
        /// <param name="inputStream">This stream to use for data input.</param>
        /// <returns>The computed hash code.</returns>
        public byte[] ComputeHash(Stream inputStream)
        {
            return _hashAlgorithm.ComputeHash(inputStream);
        }

        #endregion
    }
}
