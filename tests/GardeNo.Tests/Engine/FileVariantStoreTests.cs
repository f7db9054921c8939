using System;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.IO.FileInfo;
using Xunit;

namespace GardeNo.Tests.Engine
{
    /// <summary>The flat scan index (007 FileVariant/FileVariantStore.cs) after Trim dropped its front.</summary>
    public class FileVariantStoreTests
    {
        private static IFileInfo[] Info(FileType fileType, string path) =>
            new[] { FileInfoFactory.CreateFileInfo(fileType, path, new DateTime(2024, 5, 1), 10) };

        [Fact]
        public void LastFileIsFoundThroughFinishEntryAfterTrim()
        {
            var store = new FileVariantStore();
            store.CreateBaseEntry("r", "/src/r");
            var root = new DirectoryFileVariant("r", null, Info(FileType.Directory, "/src/r"));
            store.AddFileVariant(root);
            foreach (string name in new[] { "a", "b", "c" })
                store.AddFileVariant(new FileVariant(name, "r", Info(FileType.File, "/src/r/" + name)));
            store.FinishDirectory();

            // Drops the enter entry and the first two files; "c" (3) and the finish entry (4) stay.
            store.Trim(3);

            Assert.Equal(3UL, store.GetIndexForName("r/c"));
        }

        [Fact]
        public void RemovingDirectoryWhoseEnterEntryWasTrimmedEnds()
        {
            var store = new FileVariantStore();
            store.CreateBaseEntry("r", "/src/r");
            store.AddFileVariant(new DirectoryFileVariant("r", null, Info(FileType.Directory, "/src/r")));
            store.AddFileVariant(new FileVariant("a", "r", Info(FileType.File, "/src/r/a")));
            store.AddFileVariant(new FileVariant("b", "r", Info(FileType.File, "/src/r/b")));
            store.Trim(2);

            // A thread of its own, so a busy thread pool in the parallel test run cannot delay it.
            var removal = new System.Threading.Thread(() => store.RemoveCurrentDirectory()) { IsBackground = true };
            removal.Start();
            Assert.True(removal.Join(5000));
            Assert.Equal(0UL, store.CacheSize);
        }
    }
}
