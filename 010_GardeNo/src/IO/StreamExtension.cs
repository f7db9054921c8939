using System;
using System.IO;
using GardeNo.Utilities;

namespace GardeNo.IO
{
    /// <summary>
    /// Provides extension methods to handle streams.
    /// </summary>
    public static class StreamExtension
    {
        /// <summary>
        /// Default buffer size used to copy streams.
        /// </summary>
        public const int DEFAULT_BUFFER_SIZE = 1048576;

        /// <summary>
        /// Do asynchronous streams copying.
        /// </summary>
        /// <param name="input">Input stream.</param>
        /// <param name="output">Output stream.</param>
        /// <param name="bufferSize">Buffer size to use.</param>
        /// <param name="workedCallback">A delegate to be called during copy units running.</param>
        /// <returns></returns>
        public static long AsyncCopyTo(this Stream input, Stream output, int bufferSize, Func<long,bool> workedCallback = null)
        {
            ArgumentChecker.CheckNotNull(input, "input");
            ArgumentChecker.CheckNotNull(output, "output");

            ArgumentChecker.CheckTrue(input.CanRead, "input.CanRead");
            ArgumentChecker.CheckTrue(output.CanWrite, "output.CanWrite");

            var buffers = new byte[2][];
            buffers[0] = new byte[bufferSize];
            buffers[1] = new byte[bufferSize];

            long read = 0;
            var reads = new int[2];

            var current = 0;

            var asyncRead = input.BeginRead(buffers[current], 0, buffers[current].Length, null, null);
            IAsyncResult asyncWrite = null;

            while (true)
            {
                reads[current] = input.EndRead(asyncRead);
                if (reads[current] == 0)
                {
                    // InStream.Read returns 0 on EOF.
                    break;
                }

                if (reads[current] > 0)
                {
                    // Wait for previous write to complete.
                    if (asyncWrite != null)
                    {
                        output.EndWrite(asyncWrite);
                        if ((workedCallback != null) && (!(workedCallback(read))))
                        {
                            throw new UserCanceledException(DefaultResources.OperationHasBeenAborted);
                        }
                    }

                    // Begin. write this buffer.
                    asyncWrite = output.BeginWrite(buffers[current], 0, reads[current], null, null);

                    // Get current byte count.
                    read += reads[current];

                    // Switch buffer to read.
                    current ^= 1;

                    // Begin next read on the other bufer.
                    asyncRead = input.BeginRead(buffers[current], 0, buffers[current].Length, null, null);
                }
            }

            // flush out last write
            if (asyncWrite != null)
            {
                output.EndWrite(asyncWrite);
                if ((workedCallback != null) && (!workedCallback(read)))
                {
                    throw new UserCanceledException(DefaultResources.OperationHasBeenAborted);
                }
            }
            return read;
        }
    }
}
