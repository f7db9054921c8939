/*
 * Extension methods that feed a stream through AsyncStreamProcessor, which reads the stream into a
 * bounded set of buffers and hands each buffer to a delegate. Afterwards they copy the processor's
 * counters, cancel flag and last buffer number into an AsyncStreamProcessingResult. The copy
 * overloads hash each block and then route it through a write processor for the output stream. The
 * checksum method only hashes. AsyncProcessStream passes a caller-supplied delegate straight
 * through with an explicit offset, length and starting buffer number.
 */
#region Using Directives

using System;
using System.IO;
using System.Security.Cryptography;

#endregion

namespace GardeNo.HardlinkBackup.Engine.IO
  {
  public static class StreamExtension
    {
    /// <summary>
    /// The number of buffers the copy overloads allow, each 1048576 bytes (1 MiB).
    /// </summary>
    public const int DEFAULT_BUFFER_COUNT=6;

    [Obsolete]
		public static AsyncStreamProcessingResult AsyncCopyTo(this Stream input, Stream output, Func<int, bool> workedCallback=null, bool useAsyncApi=false)
		  {
		  return input.AsyncCopyTo(output, 1048576, DEFAULT_BUFFER_COUNT, 0L, -1L, null, workedCallback, useAsyncApi);
		  }

    [Obsolete]
    public static AsyncStreamProcessingResult AsyncCopyTo(this Stream input, Stream output, HashAlgorithm hashAlg,  Func<int, bool> workedCallback=null, bool useAsyncApi=false)
		  {
		  return input.AsyncCopyTo(output, 1048576, DEFAULT_BUFFER_COUNT, 0L, -1L, hashAlg, workedCallback, useAsyncApi);
		  }

    [Obsolete]
		public static AsyncStreamProcessingResult AsyncCopyTo(this Stream input, Stream output, int maxBufferSize, int maxBufferCount, long offset, long length, HashAlgorithm hashAlg, Func<int, bool> workedCallback=null, bool useAsyncApi=false)
		  {
		  AsyncStreamProcessor.AsyncStreamWriteProcessor writeProcessor = new AsyncStreamProcessor.AsyncStreamWriteProcessor(
        output,
        buffer =>
          {
          AsyncStreamProcessor.AsyncStreamWriteProcessor.CalculateBlockChecksum(hashAlg, buffer);
          // The write processor receives this result. With no callback it is always true;
          // otherwise the callback gets the byte count of the buffer just hashed.
          return workedCallback==null || workedCallback(buffer.BufferLength);
          });

		  AsyncStreamProcessor asyncStreamProcessor = new AsyncStreamProcessor(input, maxBufferSize, maxBufferCount, useAsyncApi, offset, length
        , 0);
		  asyncStreamProcessor.ProcessStream(writeProcessor.ProcessBufferDelegate);

      // Built from properties read after ProcessStream returns, so it reflects the run just made.
      return new AsyncStreamProcessingResult(asyncStreamProcessor.Start, asyncStreamProcessor.Length, asyncStreamProcessor.BufferCount, asyncStreamProcessor.BufferSize, asyncStreamProcessor.BytesRead, asyncStreamProcessor.BytesProcessed, asyncStreamProcessor.LastProcessingBufferNumber, asyncStreamProcessor.CancelRequested);
      }

    public static AsyncStreamProcessingResult AsyncCalculateChecksum(this Stream input, int maxBufferSize, int maxBufferCount, HashAlgorithm hashAlg, bool useAsyncApi=false)
      {
      AsyncStreamProcessor asyncStreamProcessor=new AsyncStreamProcessor(input, maxBufferSize, maxBufferCount, useAsyncApi, 0L, -1L, 0);
      // Each buffer is ended with FinishProcessing after hashing, or with CancelProcessing
      // carrying the exception when hashing throws. That way an error reaches the processor
      // instead of escaping the delegate.
      asyncStreamProcessor.ProcessStream(buffer =>
        {
          try
            {
            AsyncStreamProcessor.AsyncStreamWriteProcessor.CalculateBlockChecksum(hashAlg, buffer);
			      buffer.FinishProcessing();
            }
          catch(Exception ex)
            {
            buffer.CancelProcessing(ex);
            }
        });

      return new AsyncStreamProcessingResult(asyncStreamProcessor.Start, asyncStreamProcessor.Length, asyncStreamProcessor.BufferCount, asyncStreamProcessor.BufferSize, asyncStreamProcessor.BytesRead, asyncStreamProcessor.BytesProcessed, asyncStreamProcessor.LastProcessingBufferNumber, asyncStreamProcessor.CancelRequested);
      }

    /// <summary>
    /// startBufferNumber is passed through as the first buffer number, where the other helpers
    /// always pass 0. No finishing or cancelling is added around the caller's delegate here, unlike
    /// in AsyncCalculateChecksum.
    /// </summary>
    public static AsyncStreamProcessingResult AsyncProcessStream(this Stream input, int maxBufferSize, int maxBufferCount, int startBufferNumber, long offset, long length
      , ProcessBufferDelegate processBufferDelegate, bool useAsyncApi=false)
      {
      AsyncStreamProcessor asyncStreamProcessor=new AsyncStreamProcessor(input, maxBufferSize, maxBufferCount, useAsyncApi
        , offset, length, startBufferNumber);
      asyncStreamProcessor.ProcessStream(processBufferDelegate);

      return new AsyncStreamProcessingResult(asyncStreamProcessor.Start, asyncStreamProcessor.Length, asyncStreamProcessor.BufferCount, asyncStreamProcessor.BufferSize, asyncStreamProcessor.BytesRead, asyncStreamProcessor.BytesProcessed, asyncStreamProcessor.LastProcessingBufferNumber, asyncStreamProcessor.CancelRequested);
      }
    }
  }
