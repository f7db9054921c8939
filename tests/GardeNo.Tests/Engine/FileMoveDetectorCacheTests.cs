/*
 * Records one target file and two compare files in the same set, all with equal modification time,
 * length and checksum. The callback given to the constructor must then report exactly one
 * replacement: the target by the compare file at the other path, not by the one at its own path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.IO.FileInfo;
using Xunit;

namespace GardeNo.Tests.Engine
{
    /// <summary>Move detection (007 Workers/Backup/FileMoveDetectorCache.cs): which cached file replaces a new target.</summary>
    public class FileMoveDetectorCacheTests
    {
        /// <summary>
        /// A fixed time, so every info built by Info carries the same modification time and equal
        /// files look alike.
        /// </summary>
        private static readonly DateTime Modified = new DateTime(2020, 1, 1, 10, 0, 0);

        private static IFileInfo Info(string path)
        {
            IFileInfo info = FileInfoFactory.CreateFileInfo(FileType.File, path, Modified, 5L);
            info.Checksum = new byte[] { 1, 2, 3, 4 };
            return info;
        }

        [Fact]
        public void ATargetIsReplacedByTheCachedFileAtAnotherPathNotByItself()
        {
            var replaced = new List<string>();
            // Each replacement is logged as "target <- source", so the whole sequence of calls is
            // compared in one assertion.
            var cache = new FileMoveDetectorCache((e, x) => replaced.Add(e.Name + " <- " + x.Name));
            string set = Path.Combine(Path.GetTempPath(), "set");

            cache.RecordTargetFile(set, null, "a.txt", Info(Path.Combine(set, "a.txt")));
            cache.RecordCompareFile(set, null, "a.txt", Info(Path.Combine(set, "a.txt")));
            cache.RecordCompareFile(set, null, "b.txt", Info(Path.Combine(set, "b.txt")));

            Assert.Equal(new[] { "a.txt <- b.txt" }, replaced);
        }
    }
}
