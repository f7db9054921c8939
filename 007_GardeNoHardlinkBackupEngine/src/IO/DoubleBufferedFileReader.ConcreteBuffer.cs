/*
 * Reads a file through two alternating byte arrays: one is filled in the background while the
 * other is handed to the consumer through the IReadBuffer properties. TryProceed waits for the
 * consumer to release the previous buffer, collects the pending read and starts the next one.
 * FinishProcessing or CancelProcessing report to the owner's callback and release that wait. Each
 * read moves the buffer number by the step and the file offset by step times the buffer size.
 */
using GardeNo.Utilities;
using System;
using System.Threading.Tasks;

namespace GardeNo.HardlinkBackup.Engine.IO
{
	/// <summary>
	/// Contains code for <see cref="DoubleBufferedFileReader"/>.
	/// </summary>
	partial class DoubleBufferedFileReader
	{
		/// <summary>
		/// A concrete buffer implementation.
		/// </summary>
		private sealed class ConcreteBuffer : IReadBuffer
		{
			/// <summary>
			/// Per-slot values indexed like buffers: slot currentIndex is being filled, the other
			/// slot is exposed to the consumer.
			/// </summary>
			private readonly int[] bufferNumbers;
			private readonly Action<ConcreteBuffer, bool, Exception> processingFinished;
			private readonly bool sync;
			private readonly byte[][] buffers;
			private readonly int[] bufferLengths;
			private readonly long[] fileOffsets;
			private readonly long fileSize;
			/// <summary>
			/// Starts signaled, so the first TryProceed does not wait; reset while the consumer
			/// holds a buffer.
			/// </summary>
			private readonly System.Threading.ManualResetEvent processingFinishedEvent;
			private int currentIndex = -1;
			private IAsyncResult getNextBufferTask;

			public ConcreteBuffer(int startNumber, int bufferSize, long startOffset, long fileSize, Action<ConcreteBuffer, bool, Exception> processingFinished, bool sync = false)
			{
				this.processingFinished = processingFinished;
				this.sync = sync;
				bufferNumbers = new int[] { startNumber, startNumber };
				fileOffsets = new long[] { startOffset, startOffset };
				this.fileSize = fileSize;
				bufferLengths = new int[] { -1, -1 };
				buffers = new byte[][] { new byte[bufferSize], new byte[bufferSize] };
				processingFinishedEvent = new System.Threading.ManualResetEvent(true);
			}

			private int NextIndex()
			{
				// Returns the slot not being filled, which holds the last completed read.
				return currentIndex < 0 ? -1 : currentIndex ^ 1;
			}

			/// <summary>
			/// Gets the buffer number.
			/// </summary>
			public int BufferNumber
			{
				get
				{
					return bufferNumbers[NextIndex()];
				}
			}

			/// <summary>
			/// Gets the buffer.
			/// </summary>
			public byte[] Buffer
			{
				get
				{
					return buffers[NextIndex()];
				}
			}

			/// <summary>
			/// Gets the offset inside the file in bytes.
			/// </summary>
			public long FileOffset
			{
				get
				{
					return fileOffsets[NextIndex()];
				}
			}

			/// <summary>
			/// Gets the buffer length.
			/// </summary>
			public int BufferLength
			{
				get
				{
					return bufferLengths[NextIndex()];
				}
			}

			internal bool GetNextBufferAsync(System.IO.Stream stream, int step)
			{
				ArgumentChecker.CheckRange(step, 0L, int.MaxValue, nameof(step));
				lock (this)
				{
					if (getNextBufferTask != null)
					{
						throw new IllegalStateException("A read operation is already pending.");
					}
					// On the first call both indexes are 0, so slot 0 is advanced from the start
					// values; later calls alternate slots.
					var previousIdx = currentIndex < 0 ? 0 : currentIndex;
					var idx = currentIndex < 0 ? 0 : currentIndex ^ 1;
					bufferNumbers[idx] = bufferNumbers[previousIdx] + step;
					bufferLengths[idx] = -1;
					// Example: buffer size 4096, start offset 0, step 2 gives offset 8192 for the
					// next slot.
					var offset = fileOffsets[previousIdx] + (step * buffers[0].Length);
					fileOffsets[idx] = offset;
					// The index is switched even when the end is reached, so the properties still
					// expose the last filled slot.
					currentIndex = idx;
					if (offset >= fileSize)
					{
						return false; // End reached
					}
					else
					{
						// The last read is shortened to the bytes left in the file.
						var count = (int)Math.Min(fileSize - offset, buffers[0].Length);
						if (sync)
						{
							stream.Position = offset;
							getNextBufferTask = stream.BeginRead(buffers[currentIndex], 0, count, null, null);
						}
						else
						{
							getNextBufferTask = Task.Factory.StartNew(pos =>
							{
								int bytesRead;
								// Position and Read are done under one lock on the stream, so the
								// seek and the read are not split by another reader of the same
								// stream.
								lock (stream)
								{
									stream.Position = (long)pos;
									bytesRead = stream.Read(buffers[idx], 0, count);
								}
								return bytesRead;
							}, offset);
						}
					}
					return true; // More data to be read
				}
			}

			internal int WaitForBufferFill(System.IO.Stream stream)
			{
				lock (this)
				{
					var task = this.getNextBufferTask;
					if (task != null)
					{
						try
						{
							if (sync)
							{
								bufferLengths[currentIndex] = stream.EndRead(task);
							}
							else
							{
								var taskResult = (Task<int>)task;
								taskResult.Wait();
								if (taskResult.IsFaulted)
								{
									throw taskResult.Exception;
								}
								bufferLengths[currentIndex] = taskResult.Result;
							}
						}
						finally
						{
							// Cleared even when the read fails, so a new read can be started.
							getNextBufferTask = null;
						}
					}
					// Returns 0 before any read or when the slot was never filled, which
					// TryProceed treats as end of data.
					return currentIndex < 0 ? 0 : bufferLengths[currentIndex] < 0 ? 0 : bufferLengths[currentIndex];
				}
			}

			/// <summary>
			/// Waits until the current processing is finished.
			/// </summary>
			public void WaitForProcessing()
			{
				processingFinishedEvent.WaitOne();
			}

			internal bool TryProceed(System.IO.Stream stream, int step, out int byteCount)
			{
				processingFinishedEvent.WaitOne(); // Wait before processing finished

				// Wait for async read to be finished
				lock (this)
				{
					byteCount = WaitForBufferFill(stream);
					if (byteCount <= 0)
					{
						// Left signaled at the end so later waits do not block.
						processingFinishedEvent.Set();
						return false;
					}
					// The consumer now owns the exposed buffer until FinishProcessing or
					// CancelProcessing.
					processingFinishedEvent.Reset();
				}

				// Start next read
				lock (this)
				{
					// Starts only after the consumer released the other slot, so the read never
					// overwrites a buffer still in use.
					GetNextBufferAsync(stream, step);
				}
				return true;
			}

			/// <summary>
			/// Informs the buffer to finish processing.
			/// </summary>
			public void FinishProcessing()
			{
				// The owner is notified before the event is set, so a waiting TryProceed resumes
				// only after the callback returns.
				processingFinished(this, false, null);
				processingFinishedEvent.Set();
			}

			/// <summary>
			/// Informs the buffer to cancel processing.
			/// </summary>
			/// <param name="e">The exception that triggered cancellation (optional).</param>
			public void CancelProcessing(Exception e = null)
			{
				processingFinished(this, true, e);
				processingFinishedEvent.Set();
			}
		}
	}
}
