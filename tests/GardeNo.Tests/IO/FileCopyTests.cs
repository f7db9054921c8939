/*
 * Each test gets a fresh, uniquely named folder under the temp path, which Dispose deletes with
 * its contents. The test copies a missing source onto an existing file without overwrite options.
 * It requires an IOException and an unchanged target.
 */
using System;
using System.IO;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.IO.FileAccess;
using Xunit;

namespace GardeNo.Tests.IO
{
    /// <summary>File copies through the file system access, on a temporary folder.</summary>
    public class FileCopyTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "copy-" + Guid.NewGuid().ToString("N"));

        public FileCopyTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        [Fact]
        public void FailedCopyWithoutOverwriteKeepsExistingTarget()
        {
            string target = Path.Combine(root, "target.txt");
            File.WriteAllText(target, "user data");

            // ThrowsAny also accepts derived exception types, such as the one for a missing file.
            Assert.ThrowsAny<IOException>(() => FileSystem.Instance.FileCopy(Path.Combine(root, "missing.txt"), target, CopyFileOptions.None));

            Assert.Equal("user data", File.ReadAllText(target));
        }
    }
}
