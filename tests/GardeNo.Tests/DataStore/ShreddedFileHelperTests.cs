using System;
using System.IO;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.FileShreds;
using GardeNo.HardlinkBackup.Engine.Workers;
using GardeNo.IO.FileAccess;
using Xunit;

namespace GardeNo.Tests.DataStore
{
    /// <summary>Shredding a file into checksum-named blocks and rebuilding it.</summary>
    public class ShreddedFileHelperTests : IDisposable
    {
        // ShreddedFile builds its checksum texts and XML names from hidden strings (w.kz), which
        // return their keys here: shred names exceed the name length limit and records do not read back.
        private const string HIDDEN = "Needs the hidden strings of ShreddedFile (w.kz)";

        private readonly string root = Path.Combine(Path.GetTempPath(), "shred-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        private ShreddedFile Shred(out byte[] data)
        {
            Directory.CreateDirectory(root);
            string source = Path.Combine(root, "big.bin");
            // 10 blocks of 4 KB, two of them equal: stored as 9 shred files.
            data = new byte[40 * 1024];
            new Random(7).NextBytes(data);
            Array.Copy(data, 0, data, 8 * 4096, 4096);
            File.WriteAllBytes(source, data);
            return ShreddedFileHelper.ShredFile(source, Path.Combine(root, "shredded", "big.bin"));
        }

        [Fact(Skip = HIDDEN)]
        public void ShreddedFileIsRebuiltIdentical()
        {
            ShreddedFile shredded = Shred(out byte[] data);
            Assert.Equal(10, shredded.ShredsCount);
            Assert.Equal(1, shredded.DuplicateShredsCount);

            string rebuilt = Path.Combine(root, "rebuilt.bin");
            IShreddedFile read = ShreddedFileHelper.RebuildFileTo(shredded.FilePath, rebuilt, CopyFileOptions.None);
            Assert.NotNull(read);
            Assert.Equal(data, File.ReadAllBytes(rebuilt));
        }

        [Fact(Skip = HIDDEN)]
        public void DamagedOrMissingShredIsReported()
        {
            ShreddedFile shredded = Shred(out _);
            string damaged = shredded.GetShredFileName(shredded.GetFileShred(3).Checksum);
            File.WriteAllBytes(damaged, new byte[4096]);

            var e = Assert.Throws<BackupException>(() => ShreddedFileHelper.RebuildFileTo(shredded.FilePath, Path.Combine(root, "rebuilt.bin"), CopyFileOptions.None));
            Assert.Equal("BackupExcWithXFsoPaths", e.Message);
            Assert.Equal(damaged, e.Argument);

            File.Delete(damaged);
            Assert.ThrowsAny<IOException>(() => ShreddedFileHelper.RebuildFileTo(shredded.FilePath, Path.Combine(root, "rebuilt2.bin"), CopyFileOptions.None));
        }

        [Fact]
        public void RestoreScriptLeavesTheSharedShredsInPlace()
        {
            // Block 0 and block 2 hold the same content, which the store keeps as one shred file.
            var shredded = new ShreddedFile(Path.Combine(root, "big.bin"));
            shredded.AppendShred("AA01", 4096, false);
            shredded.AppendShred("BB02", 4096, false);
            shredded.AppendShred("AA01", 4096, false);
            shredded.WriteRestoreBat();

            // The shreds are copied, never moved or overwritten: each later one is appended to the file.
            string[] lines = File.ReadAllLines(shredded.RestoreBatFileName);
            Assert.Equal(new[]
                {
                    "copy \"136430108\\AA\\AA01.shred\" %136436406%",
                    "copy /136436549 %136436406% + \"136430108\\BB\\BB02.shred\" %136436406%",
                    "copy /136436549 %136436406% + \"136430108\\AA\\AA01.shred\" %136436406%"
                }, lines.Skip(lines.Length - 3));
        }
    }
}
