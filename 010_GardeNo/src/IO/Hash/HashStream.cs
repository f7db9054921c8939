using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.IO.Hash
{
    /// <summary>
    /// Defines a <see cref="System.IO.Stream"/> wrapper that allows computation of a hash during I/O operations.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A <b>HashStream</b> computes a hash of all data read and written thru the wrapper. Seek
    /// operations are performed by the underlying stream. Computating the hash in such case is
    /// meaningless, so it will be ignored.
    /// </para>
    /// </remarks>
    /// <example>
    /// This sample shows a simple use of the <see cref="HashStream"/> class to compute a MD5 hash
    /// of a stream's data.
    /// <code>
    /// using(var md5 = new MD5CryptoServiceProvider())
    /// using(var stream = new HashStream(inputStream, md5))
    /// using(WebResponse response = await httpWebRequest.GetResponseAsync())
    /// {
    ///   responsStream = response.GetResponseStream();
    ///   responseStream.CopyTo(stream);
    /// }
    /// </code>
    /// </example>
    public class HashStream: Stream
    {
        private readonly Stream _stream;
        private readonly IHashAlgorithm _hashAlgorithm;
        private byte[] _hashCode;
        private StateType _state;
        private long _bytesWrittenOrRead;
        private Action<HashStream> _closed;

        /// <summary>
        /// Constructs and initializes an <see cref="HashStream"/> instance.
        /// </summary>
        /// <param name="stream">the stream associated with the <see cref="HashStream"/> to compute.</param>
        /// <param name="hashAlgorithm">The hash algorithm to use to compute the hash code.</param>
        /// <param name="hashCode">
        /// <para>
        /// The hash code to compare with the computed one. Reading from a <see cref="HashStream"/>
        /// instance will then check if both values match; an exception will be thrown on
        /// <see cref="Dispose(bool)"/> otherwise.
        /// </para>
        /// <para>
        /// If null the hash code will computed without verification.
        /// </para>
        /// </param>
        public HashStream(Stream stream, HashAlgorithm hashAlgorithm, byte[] hashCode = null)
        {
            ArgumentChecker.CheckNotNull(stream, "stream");
            ArgumentChecker.CheckNotNull(hashAlgorithm, "hashAlgorithm");

            _stream = stream;
            _hashAlgorithm = new HashAlgorithmAdapter(hashAlgorithm);
            _hashCode = hashCode;
            _bytesWrittenOrRead = 0;
            _state = StateType.NoData;
        }

        /// <summary>
        /// Constructs and initializes an <see cref="HashStream"/> instance.
        /// </summary>
        /// <param name="stream">the stream associated with the <see cref="HashStream"/> to compute.</param>
        /// <param name="hashAlgorithm">The hash algorithm to use to compute the hash code.</param>
        /// <param name="hashCode">
        /// <para>
        /// The hash code to compare with the computed one. Reading from a <see cref="HashStream"/>
        /// instance will then check if both values match; an exception will be thrown on
        /// <see cref="Dispose(bool)"/> otherwise.
        /// </para>
        /// <para>
        /// If null the hash code will computed without verification.
        /// </para>
        /// </param>
        public HashStream(Stream stream, IHashAlgorithm hashAlgorithm, byte[] hashCode = null)
        {
            ArgumentChecker.CheckNotNull(stream, "stream");
            ArgumentChecker.CheckNotNull(hashAlgorithm, "hashAlgorithm");

            _stream = stream;
            _hashAlgorithm = hashAlgorithm;
            _hashCode = hashCode;
            _bytesWrittenOrRead = 0;
            _state = StateType.NoData;
        }

        #region - Events managment -

        /// <summary>
        /// Occurs when the stream is closed. This event is raised by the <see cref="Dispose(bool)"/> method.
        /// </summary>
        public event Action<HashStream> Closed
        {
            add 
            { 
                Action<HashStream> rcb, wcb;
                do
                {
                    rcb = _closed; wcb = Delegate.Combine(rcb, value) as Action<HashStream>;
                } 
                while (System.Threading.Interlocked.CompareExchange(ref _closed, wcb, rcb) != rcb);
            }
            remove 
            { 
                Action<HashStream> rcb, wcb;
                do
                {
                    rcb = _closed; wcb = Delegate.Remove(rcb, value) as Action<HashStream>;
                } 
                while (System.Threading.Interlocked.CompareExchange(ref _closed, wcb, rcb) != rcb);
            }
        }

        #endregion
        #region - Properties -
        /// <summary>
        /// Gets the current hash code.
        /// </summary>
        public byte[] Hash
        {
            get { return _hashCode; }
        }

        #endregion
        #region - Stream implementation -

        #region -                      Properties                Ã-

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the current stream supports reading.
        /// </summary>
        /// <returns>
        /// <b>true</b> if the stream supports reading; otherwise, <b>false</b>.
        /// </returns>
        public override bool CanRead
        {
            get { return _stream.CanRead; }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the current stream supports seeking.
        /// </summary>
        /// <returns>
        /// <b>true</b> if the stream supports seeking; otherwise, <b>false</b>.
        /// </returns>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the current stream supports writing.
        /// </summary>
        /// <returns>
        /// <b>true</b> if the stream supports writing; otherwise, <b>false</b>.
        /// </returns>
        public override bool CanWrite
        {
            get { return _stream.CanWrite; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the length in bytes of the stream.
        /// </summary>
        /// <returns>
        /// A long value representing the length of the stream in bytes.
        /// </returns>
        public override long Length
        {
            get { return _stream.Length; }
        }

        /// <summary>
        /// Gets the total bytes of data written or read during the input/output operations.
        /// </summary>
        public long BytesWrittenOrRead
        {
            get { return _bytesWrittenOrRead; }
        }

        #endregion
        #region -                      Methods,                  Ã-

        // This member overrides Stream.SetLength.
        /// <summary>
        /// The SetLength method is a prefered way to call a parent stream SetLength method.
        /// </summary>
        /// <param name="value"></param>
        public override void SetLength(long value)
        {
            _stream.SetLength(value);
        }

        /// <summary>
        /// When overridden in a derived class, gets or sets the position within the current stream.
        /// </summary>
        /// <returns>
        /// The current position within the stream.
        /// </returns>
        public override long Position
        {
            get { return _bytesWrittenOrRead; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        /// <summary>
        ///     <para>When overridden in a derived class, sets the position within the current stream.</para> 
        /// </summary>
        /// <remarks>
        ///     This member can be called with a <i>offset</i> equals to 0 and origin equals to CUR to give back the current position,
        ///     or with a <i>offset</i> equals to 0 and origin equals to BEGIN to restart the hash computation,
        ///     but any other call to this member is not supported, and a exception will be thrown.
        /// </remarks>
        /// <param name="offset">
        ///     <para><i>offset</i> + <i>origin</i> gives the new position within the current stream.</para>
        /// </param>
        /// <param name="origin">
        ///     <para><i>offset</i> is added to this value '<i>origin</i>' to get the new position.</para>
        /// </param>
        /// <returns>
        ///     <para>Gives the new position inside the current stream.</para>
        /// </returns>
        /// <exception cref="NotSupportedException">Always throw for all combination of parameters except
        /// for <i>offset</i> = 0 and <i>origin</i> = SeekOrigin.Begin or SeekOrigin.Current.</exception>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if ((offset == 0) && (origin == SeekOrigin.Begin))
            {
                // reset bytes count            0
                _bytesWrittenOrRead = 0;
                // Reset the Hash computation
                _hashAlgorithm.Initialize();
                // Seek into the parent stream at the beginning.
                return _stream.Seek(offset, origin);
            }

            if ((offset == 0) && (origin == SeekOrigin.Current))
            {
                // gives back the position within the stream
                return _bytesWrittenOrRead;
            }

            throw new NotSupportedException(DefaultResources.NotSupportedOperation);
        }
        #endregion
        #region -                      Methods,                  -

        /// <summary>
        /// When overridden in a derived class, clears all buffers for this stream and causes any
        /// buffered data to be written to the underlying device.
        /// </summary>
        public override void Flush()
        {
            _stream.Flush();
        }

        /// <summary>
        /// Releases the system resources used by this <see cref="HashStream"/>.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Dispose must fired only once.
            if (_state == StateType.Closed)
            {
                return;
            }

            // 1) Calculate the final hash.
            _hashAlgorithm.FinishCompute();
            var computedHash = _hashAlgorithm.Hash;

            // 2) Compare the two hash codes.
            if ((_hashCode != null) && (_state == StateType.EndOfData) && !computedHash.ArrayEquals(_hashCode, false))
            {
                // The exception is thrown here instead of on Read for one simple reason:
                // Dispose would hide the use IOException if a second exception is thrown from
                // within a "using" statement.
                _hashAlgorithm.Dispose();
                _state = StateType.Closed;
                throw new IOException(string.Format("HashStream.Dispose(): computed hash is different from originally set value: '{0}' <> '{1}'.",
                    ToString(computedHash), ToString(_hashCode)));
            }

            // Keep hashCode for all cases, even if it is a default zero hash code.
            _hashCode = computedHash;

            // 3) Dispose the hash resources.
            _hashAlgorithm.Dispose();

            // 4) Set to closed state.
            _state = StateType.Closed;

            // 5) Call baseclass stream dispose for objects allocated by the stream
            // class. <<SHOULD BE AT THE END OF OUR DISPOSE>>
            Close();

            // Invokes call back.
            if (_closed != null)
            {
                _closed(this);
            }
        }

        private static string ToString(byte[] hash)
        {
            if (hash == null)
            {
                return null;
            }

            var res = new StringBuilder();
            foreach (byte index in hash)
            {
                res.Append(index.ToString("X2"));
            }
            return res.ToString();
        }

        /// <summary>
        /// When overridden in a derived class, reads a sequence of bytes from the current stream and
        /// advances the position within the stream by the number of bytes read.
        /// </summary>
        /// <param name="buffer">
        /// An array of bytes. When this method returns, the buffer contains the specified byte array with the values between
        /// <i>offset</i> and (<i>offset</i> + <i>count</i> - 1) replaced by the bytes read from the current source.
        /// </param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream.</param>
        /// <param name="count"> 
        ///     The maximum number of bytes to be read from the current stream
        /// </param>
        /// <returns>
        ///     The total number of bytes read into the buffer. This can be less than the number of
        ///     bytes requested if that many bytes are not currently available, or zero (0) if the end of the stream has been reached.
        /// </returns>
        /// <remarks>
        /// <i>Read</i> did not return -1 to announce the end of stream because a derived stream class
        /// got an undefined behaviour with this return value.
        /// </remarks>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Call the parent stream to read bytes
            var bytesRead = _stream.Read(buffer, offset, count);
            lock (this)
            {
                if (bytesRead > 0)
                {
                    _hashAlgorithm.ComputeBlock(buffer, offset, bytesRead);
                }
                _bytesWrittenOrRead += bytesRead;
                // At EOS set flag.
                _state = bytesRead == 0 ? StateType.EndOfData : _state;
                return bytesRead;
            }
        }

        /// <summary>
        ///     When overridden in a derived class, writes a sequence of bytes to the current stream and advances the
        ///     current position within this stream by the number of bytes written.
        /// </summary>
        /// <param name="buffer">
        /// An array of bytes. This method copies <i>count</i> bytes from buffer to the current 
        /// stream.
        /// </param>
        /// <param name="offset">
        /// The zero-based byte offset in buffer at which to begin copying bytes to the current stream.
        /// </param>
        /// <param name="count">
        /// The number of bytes to be written to the current stream.
        /// </param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
            lock (this)
            {
                _hashAlgorithm.ComputeBlock(buffer, offset, count);
                _bytesWrittenOrRead += count;
            }
        }

        #endregion
        #endregion

        private enum StateType
        {
            NoData,
            EndOfData,
            Closed
        }
    }
}
