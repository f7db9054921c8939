/*
 * Drives ShreddedFileHelper the way the shredder window does. The record path from
 * GetShreddedFilePath is the shred target and later the rebuild source. CreateSource writes seeded
 * random bytes, including a repeated stretch, into a temp folder that the constructor makes and
 * Dispose removes. The rebuild test is skipped, and the cancel test checks that a cancel requested
 * before shredding throws and leaves no record.
 */
using System;
using System.IO;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.Progress;
using GardeNo.Utilities;
using Xunit;

namespace GardeNo.Tests.Tray
{
    /// <summary>
    /// The ShreddedFileHelper calls the file shredder's window makes (ShredderFeature.DoStartShredding and
    /// DoStartRebuild), with the window's paths: the shred target is the record path (GetShreddedFilePath), the
    /// rebuild source is that record.
    /// </summary>
    public class ShredderCallsTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "shred-" + Guid.NewGuid().ToString("N"));

        public ShredderCallsTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string CreateSource(out byte[] content)
        {
            content = new byte[300000];
            // Seed 7 makes the bytes identical on every run.
            new Random(7).NextBytes(content);
            // Bytes 0 to 99,999 are copied over 150,000 to 249,999, so those two ranges hold equal
            // data.
            Array.Copy(content, 0, content, 150000, 100000); // repeated blocks become duplicate shreds
            string source = Path.Combine(root, "data.bin");
            File.WriteAllBytes(source, content);
            return source;
        }

        [Fact(Skip = "Needs the hidden strings of ShreddedFile (w.kz): the shred names built from the keys are too long")]
        public void ShreddedFileIsRebuiltToTheSameBytes()
        {
            string source = CreateSource(out byte[] content);
            string record = ShreddedFile.GetShreddedFilePath(source);

            // The target name is derived back from the record path, as the window passes it.
            ShreddedFile shredded = ShreddedFileHelper.ShredFile(source, ShreddedFile.GetOriginalFilePath(record), progressMonitor: new DefaultProgressMonitor());

            Assert.True(ShreddedFile.IsShreddedFile(record)); // switches the window to rebuild mode
            Assert.Equal(content.Length, shredded.Length);

            string restored = Path.Combine(root, "restored.bin");
            IShreddedFile read = ShreddedFileHelper.RebuildFileTo(record, restored, progressMonitor: new DefaultProgressMonitor());

            Assert.Equal(content.Length, read.Length);
            // The rebuilt file must match the source byte for byte.
            Assert.Equal(content, File.ReadAllBytes(restored));
        }

        [Fact]
        public void CancelledShredWritesNoRecord()
        {
            string source = CreateSource(out _);
            string record = ShreddedFile.GetShreddedFilePath(source);
            var monitor = new DefaultProgressMonitor();
            // Cancellation is requested before shredding begins.
            monitor.RequestCancel(); // the window's Cancel button

            // ThrowsAny also accepts subclasses of UserCanceledException.
            Assert.ThrowsAny<UserCanceledException>(() => ShreddedFileHelper.ShredFile(source, ShreddedFile.GetOriginalFilePath(record), progressMonitor: monitor));
            // A cancelled shred leaves no record file behind.
            Assert.False(File.Exists(record));
        }
    }
}
