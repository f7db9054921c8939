/*
 * Downloads a two-file bundle from a local folder given as a file URI. One of the two files does
 * not exist there. The test expects the download to fail, leave the other file out of the target
 * folder and keep a file the target already held.
 */
using System;
using System.IO;
using GardeNo.Update;
using Xunit;

namespace GardeNo.Tests.Update
{
    /// <summary>Downloading a version bundle into a folder.</summary>
    public class VersionBundleTests
    {
        [Fact]
        public void FailedDownloadIntoAnExistingFolderKeepsItsOtherFiles()
        {
            string root = Path.Combine(Path.GetTempPath(), "bundle-" + Guid.NewGuid().ToString("N"));
            string server = Path.Combine(root, "server");
            string target = Path.Combine(root, "target");
            Directory.CreateDirectory(server);
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(server, "setup.exe"), "new version");
            File.WriteAllText(Path.Combine(target, "mine.txt"), "user data");
            // Only the version matters here; the other two arguments are null.
            var bundle = new VersionBundle(new Version(2, 1, 0, 0), null, null);
            bundle.AddFile("setup.exe");
            // This file is not in the server folder, so the download has to fail.
            bundle.AddFile("missing.txt");
            try
            {
                // The trailing slash makes the URI a folder, so file names resolve below it.
                Assert.False(bundle.Download(new Uri(server + "/").AbsoluteUri, target));

                // The file that was already in the target survives, and setup.exe, which was
                // present on the server, is not left behind.
                Assert.True(File.Exists(Path.Combine(target, "mine.txt")));
                Assert.False(File.Exists(Path.Combine(target, "setup.exe")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
