/*
 * Writes one index entry to an in-memory stream with FileIndexReaderWriter and reads it back
 * through the same type. Each test follows the same order: OpenWrite, Write and Close, then
 * OpenRead and Read with the same root path on both sides. The tests check three things: stream
 * names holding commas, a writer that was already closed once, and a reader asked to Reopen.
 */
using System;
using System.IO;
using GardeNo.HardlinkBackup.Engine.Workers.Index;
using GardeNo.IO.FileInfo;
using Xunit;

namespace GardeNo.Tests.Engine
{
    /// <summary>The backup index (007 Workers/Index/FileIndexReaderWriter) written to memory and read back.</summary>
    public class FileIndexTests
    {
        /// <summary>
        /// Neither test creates this directory; it is only the common base path given to the
        /// writer, the reader and the file infos.
        /// </summary>
        private static readonly string root = Path.Combine(Path.GetTempPath(), "index-root");

        /// <summary>
        /// Opens the bytes as an index and returns the first entry, discarding the four out values
        /// Read also yields; the reader is disposed when the method returns.
        /// </summary>
        private static IFileInfo ReadFirst(byte[] index)
        {
            using (var reader = new FileIndexReaderWriter())
            {
                reader.OpenRead(new MemoryStream(index), root);
                return reader.Read(out _, out _, out _, out _);
            }
        }

        [Fact]
        public void AStreamNameWithTwoCommasComesBackWhole()
        {
            var stream = new MemoryStream();
            using (var writer = new FileIndexReaderWriter())
            {
                writer.OpenWrite(stream, root);
                writer.Write("a.txt", FileInfoFactory.CreateFileInfo(FileType.File, Path.Combine(root, "a.txt"), DateTime.Now, 5L, new[] { "x,y,z", "w" }));
                // The stream's bytes are taken only after Close, which must also report success.
                Assert.True(writer.Close());
            }

            // Both names must come back whole and in order, so a comma inside a name must not be
            // taken as a separator between names.
            Assert.Equal(new[] { "x,y,z", "w" }, ReadFirst(stream.ToArray()).AlternativeDataStreamNames);
        }

        [Fact]
        public void AWriterOpenedASecondTimeWritesAWholeIndex()
        {
            var stream = new MemoryStream();
            using (var writer = new FileIndexReaderWriter())
            {
                // A throwaway open and close, so the second OpenWrite starts from a writer that
                // has already been closed once.
                writer.OpenWrite(new MemoryStream(), root);
                writer.Close();
                writer.OpenWrite(stream, root);
                writer.Write("a.txt", FileInfoFactory.CreateFileInfo(FileType.File, Path.Combine(root, "a.txt"), DateTime.Now, 5L));
                Assert.True(writer.Close());
            }

            // Length 5 on the first entry shows the entry written after reopening landed complete
            // in the second stream.
            Assert.Equal(5L, ReadFirst(stream.ToArray()).Length);
        }

        [Fact]
        public void AReaderReopenedOnItsOwnStreamReadsFromTheStart()
        {
            var stream = new MemoryStream();
            using (var writer = new FileIndexReaderWriter())
            {
                writer.OpenWrite(stream, root);
                writer.Write("a.txt", FileInfoFactory.CreateFileInfo(FileType.File, Path.Combine(root, "a.txt"), DateTime.Now, 5L));
                Assert.True(writer.Close());
            }

            using (var reader = new FileIndexReaderWriter())
            {
                reader.OpenRead(new MemoryStream(stream.ToArray()), root);
                reader.Read(out _, out _, out _, out _);
                // After one entry has been read, Reopen(null) must rewind the reader's current
                // stream, so the next Read again returns that first entry.
                reader.Reopen(null);
                Assert.Equal(5L, reader.Read(out _, out _, out _, out _).Length);
            }
        }
    }
}
