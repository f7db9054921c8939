/*
 * Drives the deduplicating DataStore directly, without a backup run. Each test creates a store in
 * a target folder under a unique temp root with CreateNew or Open, puts source files in through
 * StoreFileVersion on behalf of one of two backup set ids, and disposes the store at the end.
 * Together the tests cover reuse of an identical version, rebuilding a lost index from stored file
 * names, replacing a duplicate with an alias, keeping the index across a reopen, deleting versions
 * no kept set uses, and round-tripping storage flags through a stored name.
 */
using System;
using System.IO;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.DS;
using GardeNo.HardlinkBackup.Engine.IO;
using Xunit;
using Store = GardeNo.HardlinkBackup.Engine.DS.DataStore;

namespace GardeNo.Tests.DataStore
{
    /// <summary>The deduplicating version store of the DataStore backup mode, on a temporary target.</summary>
    public class DataStoreTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ds-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Two fresh ids per test stand for the backup sets that use a version; the clean-up test
        /// keeps versions by these ids.
        /// </summary>
        private readonly Guid set1 = Guid.NewGuid(), set2 = Guid.NewGuid();

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        private string Source(string name, string content)
        {
            string path = Path.Combine(root, "source", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Hands the store the file's entry info as FileSystem.Instance reports it, which is what
        /// the store compares when it looks for an existing version.
        /// </summary>
        private FileVersion Put(Store store, string path, string name, Guid backupSetId) =>
            store.StoreFileVersion(path, name, FileSystem.Instance.GetFileSystemEntryInfo(path), null, backupSetId);

        [Fact]
        public void SameVersionIsStoredOnce()
        {
            var store = new Store(Path.Combine(root, "target"), FileSystem.Instance);
            store.CreateNew();
            string a = Source("a.txt", "first version");

            FileVersion first = Put(store, a, "a.txt", set1);
            FileVersion second = Put(store, a, "a.txt", set2);

            // The second put of unchanged content resolves to the same stored file, so the name's
            // folder holds one file and the store counts one version.
            Assert.Equal(first.StorePath, second.StorePath);
            Assert.Equal("first version", File.ReadAllText(first.StorePath));
            Assert.Single(Directory.GetFiles(store.GetStoreDirectoryOfName("a.txt")));
            Assert.Equal(1, store.Info.FileVersionCount);

            // A changed file is a new version beside the first.
            File.WriteAllText(a, "second version");
            // Moving the write time a minute ahead makes the new version differ in time as well as
            // content, even if the rewrite lands in the same second.
            File.SetLastWriteTime(a, DateTime.Now.AddMinutes(1));
            FileVersion changed = Put(store, a, "a.txt", set2);
            Assert.NotEqual(first.StorePath, changed.StorePath);
            Assert.Equal(2, store.FindAllFileVersions("a.txt", false).Count());

            // A backup set links to the stored version instead of holding a copy.
            string linked = Path.Combine(root, "target", "set2", "a.txt");
            // A set's file is created as a link to the stored version, so it reads back that
            // version's content.
            store.LinkFileVersion(changed, linked);
            Assert.Equal("second version", File.ReadAllText(linked));
            store.Dispose();
        }

        [Fact]
        public void LostIndexIsRebuiltFromTheStoredFileNames()
        {
            var store = new Store(Path.Combine(root, "target"), FileSystem.Instance);
            store.CreateNew();
            FileVersion stored = Put(store, Source("a.txt", "content"), "docs/a.txt", set1);
            // A second CreateNew on the same folder starts an empty index while the stored file
            // stays on disk, so the lookup finds nothing.
            store.CreateNew();
            Assert.Null(store.FindFileVersion("docs/a.txt", stored.Checksum, stored.Length, false, false));

            // The stored name keeps time (to the second), length and checksum of the version.
            Assert.Equal(stored, store.ReIntegrateFile(stored.StorePath));
            Assert.Equal(stored.StorePath, store.FindFileVersion("docs/a.txt", stored.Checksum, stored.Length, false, false).StorePath);
            store.Dispose();
        }

        [Fact]
        public void SameContentUnderAnotherNameBecomesAnAlias()
        {
            var store = new Store(Path.Combine(root, "target"), FileSystem.Instance);
            store.CreateNew();
            FileVersion original = Put(store, Source("a.txt", "same bytes"), "docs/a.txt", set1);
            FileVersion moved = Put(store, Source("b.txt", "same bytes"), "other/a.txt", set2);

            // The second file has the same bytes under another name, so the original is the best
            // duplicate; ReplaceWithAlias deletes the second stored file and points its name at
            // the original.
            FileVersion duplicate = store.FindBestDuplicate(moved);
            Assert.Equal(original, duplicate);
            store.ReplaceWithAlias(moved, duplicate, set2);

            Assert.False(File.Exists(moved.StorePath));
            FileVersion found = store.FindFileVersion("other/a.txt", moved.Checksum, moved.Length, false, true);
            Assert.Equal(original.StorePath, found.StorePath);
            // One stored version remains, with one alias for the other name.
            Assert.Equal(1, store.Info.FileVersionCount);
            Assert.Equal(1, store.Info.FileAliasCount);
            store.Dispose();
        }

        [Fact]
        public void IndexPersistsAcrossReopenAndCleanUpFreesUnusedVersions()
        {
            string target = Path.Combine(root, "target");
            var store = new Store(target, FileSystem.Instance);
            // Open on a folder where no store has been created throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => store.Open());
            store.CreateNew();
            FileVersion kept = Put(store, Source("a.txt", "kept"), "a.txt", set1);
            FileVersion dropped = Put(store, Source("b.txt", "dropped"), "b.txt", set2);
            // Closing writes the index out, so a second instance opened on the same folder sees
            // both versions.
            store.AutoClose(Store.AutoCloseMode.Close);

            var reopened = new Store(target, FileSystem.Instance);
            reopened.Open();
            Assert.Equal(2, reopened.Info.FileVersionCount);
            // This lookup overload matches by version time, length and checksum.
            Assert.Equal(kept.StorePath, reopened.FindFileVersion("a.txt", kept.VersionTime, kept.Length, kept.Checksum).StorePath);

            // Only versions no kept backup set uses are deleted.
            var keep = new System.Collections.Generic.HashSet<Guid> { set1 };
            // CleanUpFileVersionWithoutDelete returns true for versions used by no set in keep,
            // and the deletion is then a separate call; here set2's version goes and set1's stays.
            foreach (FileVersion fileVersion in reopened.EnumerateAllFileVersions())
                if (reopened.CleanUpFileVersionWithoutDelete(fileVersion, keep))
                    reopened.DeleteFileVersion(fileVersion);
            Assert.True(File.Exists(kept.StorePath));
            Assert.False(File.Exists(dropped.StorePath));
            // After deletion the index no longer knows the dropped version either.
            Assert.Null(reopened.FindFileVersion("b.txt", dropped.VersionTime, dropped.Length, dropped.Checksum));
            reopened.Dispose();
        }

        [Fact]
        public void EncryptedAndCompressedStoreNameParsesBack()
        {
            var format = StorageFormat.Encrypted | StorageFormat.Compressed;
            // Creates a version with both flags set, a length of 26 and a 32-byte checksum;
            // parsing its store path back must give the same flags.
            FileVersion created = FileVersion.Create("docs/a.txt", new DateTime(2024, 5, 1, 12, 0, 0), 26, new byte[32], format, Path.Combine(root, "store"));

            FileVersion parsed = FileVersion.ParseFromFileName("docs/a.txt", created.StorePath, out _);
            Assert.Equal(format, parsed.StorageFormat);
        }
    }
}
