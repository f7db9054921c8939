/*
 * Pairs newly written target files with other locations that hold the same content, and calls a
 * replace action for each pair. Every recorded location is grouped under a key built from length,
 * checksum and modification time to the second, plus the last path segment when renaming detection
 * is off. As soon as a group holds a target and a compare entry at a different path, the group is
 * removed. The action then runs for each target against the first compare entry at another path.
 * Groups that never complete stay until MaintainCache trims the dictionary to MaxCacheSize.
 * Dictionary access is locked on the instance, while the action itself runs outside the lock.
 */
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    public class FileMoveDetectorCache
    {
        /// <summary>
        /// The pattern has no fractions of a second, so times that differ by less than a second
        /// still produce equal keys.
        /// </summary>
        public const string TIMESTAMP_PATTERN = "yyyy-MM-dd HH:mm:ss";

        private readonly Action<FileLocation, FileLocation> replaceAction;
        private bool detectRenaming = true;
        /// <summary>
        /// Upper bound on open, uncompleted groups, enforced by MaintainCache.
        /// </summary>
        private int maxCacheSize = 10000;
        private bool detectDuplicates = true;
        private readonly SortedDictionary<string, FileDuplicates> sortedDictionary = new SortedDictionary<string, FileDuplicates>();

        public FileMoveDetectorCache(Action<FileLocation, FileLocation> replaceAction)
        {
            ArgumentChecker.CheckNotNull(replaceAction, "replaceAction");
            this.replaceAction = replaceAction;
        }

        public bool DetectRenaming
        {
            get { return detectRenaming; }
            set { detectRenaming = value; }
        }

        public bool DetectDuplicates
        {
            get { return detectDuplicates; }
            set { detectDuplicates = value; }
        }

        public int MaxCacheSize
        {
            get { return maxCacheSize; }
            set { maxCacheSize = value; }
        }

        public void Clear()
        {
            lock (this)
            {
                sortedDictionary.Clear();
            }
        }

        /// <summary>
        /// With renaming detection on, a 1024-byte file gives "1024|&lt;checksum&gt;|&lt;time&gt;".
        /// With it off, the last segment such as "a.txt" is appended directly after the time. A
        /// null checksum string becomes empty, and an empty name throws.
        /// </summary>
        private string CreateCacheKey(string name, IFileInfo fileInfo)
        {
            ArgumentChecker.CheckNotEmpty(name, "name");
            string cs = fileInfo.ChecksumAsString;
            return string.Format("{0}|{1}|{2}{3}", fileInfo.Length
                , cs == null ? string.Empty : cs
                , fileInfo.Attributes.ModificationTime.ToString(TIMESTAMP_PATTERN)
                , detectRenaming ? string.Empty : PathUtilities.GetLastPathSegment(name));
        }

        public void RecordTargetFile(string rootPath, string baseName, string name, IFileInfo fileChangeInfo)
        {
            CollectData(new FileLocation(rootPath, baseName, name), fileChangeInfo, true);
        }

        public void RecordCompareFile(string rootPath, string baseName, string name, IFileInfo fileChangeInfo)
        {
            CollectData(new FileLocation(rootPath, baseName, name), fileChangeInfo, false);
        }

        private void CollectData(FileLocation compLocation, IFileInfo compFileInfo, bool ifTarget)
        {
            ArgumentChecker.CheckNotNull(compLocation, "compLocation");
            ArgumentChecker.CheckNotNull(compFileInfo, "compFileInfo");
            ArgumentChecker.CheckNotNull(compFileInfo.Checksum, "compFileInfo.Checksum");

            FileDuplicates fileDuplicates;
            // The key is built outside the lock. It reads detectRenaming, so changing that setting
            // during a run splits matching files across different keys.
            string cacheKey = CreateCacheKey(compLocation.Name, compFileInfo);
            lock (this)    // synchronize the sortedDictionary
            {
                if (!sortedDictionary.TryGetValue(cacheKey, out fileDuplicates))
                {
                    fileDuplicates = new FileDuplicates();
                    sortedDictionary.Add(cacheKey, fileDuplicates);
                }
                if (ifTarget) fileDuplicates.AddTarget(compLocation);
                else fileDuplicates.AddCached(compLocation);
            }
            // IsCompleted is checked outside the lock, so two threads may both see the group as
            // complete. The second lock lets only the thread that actually removes the key run the
            // actions.
            if (fileDuplicates.IsCompleted())   // now process it
            {
                bool owner = false;
                lock (this)    // synchronize the sortedDictionary
                {
                    FileDuplicates current;
                    // The identity check stops a thread from removing a newer group that was added
                    // under the same key after the first one was taken.
                    if (sortedDictionary.TryGetValue(cacheKey, out current) && current == fileDuplicates)
                        owner = sortedDictionary.Remove(cacheKey);
                }
                if (owner)
                    foreach (var el in fileDuplicates.Targets)
                    {
                        string elPath = el.Path;
                        // Each target is paired with the first compare entry at a different path.
                        // A target whose only compare entries share its own path is skipped.
                        var source = fileDuplicates.Cache.FirstOrDefault(c => !c.Path.Equals(elPath));
                        if (source != null)
                            replaceAction(el, source);
                    }
            }
            else if (detectDuplicates && fileDuplicates.Targets.Length > 1 && ifTarget)  // report on every change
                replaceAction(compLocation, fileDuplicates.Targets[0]);
            else
                MaintainCache();
        }

        /// <summary>
        /// SortedDictionary.First returns the lowest key in sort order. Keys start with the file
        /// length as text, so trimming does not follow age.
        /// </summary>
        public void MaintainCache()
        {
            lock (this)
            {
                while (sortedDictionary.Count > MaxCacheSize)
                { 
                    sortedDictionary.Remove(sortedDictionary.First().Key);
                }
            }
        }

        public class FileLocation
        {
            private readonly string rootPath;
            private readonly string baseName;
            private readonly string name;

            public FileLocation(string rootPath, string baseName, string name)
            {
                ArgumentChecker.CheckNotNull(rootPath, "rootPath");
                ArgumentChecker.CheckNotNull(name, "name");
                this.rootPath = rootPath;
                this.baseName = baseName;
                this.name = name;
            }

            public string RootPath
            {
                get { return rootPath; }
            }

            public string BaseName
            {
                get { return baseName; }
            }

            public string Name
            {
                get { return name; }
            }

            public string Path
            {
                // With a base name, the first baseName.Length characters of the name are cut off
                // before it is combined with the root. Root "/sets/2", base "/src" and name
                // "/src/a.txt" give "/sets/2" combined with "/a.txt". A name shorter than the base
                // name throws ArgumentOutOfRangeException.
                get { return PathUtilities.CombinePaths(rootPath, baseName == null ? name : name.Substring(baseName.Length)); }
            }
        }

        private sealed class FileDuplicates
        {
            /// <summary>
            /// Shared empty start value. Each addition assigns the array returned by the Add
            /// extension back to the field.
            /// </summary>
            private static readonly FileLocation[] EMPTY_FILE_LOCATION_ARRAY = new FileLocation[0];
            private FileLocation[] targets = EMPTY_FILE_LOCATION_ARRAY;
            private FileLocation[] cache = EMPTY_FILE_LOCATION_ARRAY;

            public FileDuplicates()
            { }

            public FileLocation[] Targets { get { return targets; } }
            public FileLocation[] Cache { get { return cache; } }

            public void AddTarget(FileLocation location)
            {
                ArgumentChecker.CheckNotNull(location, "location");
                string path = location.Path;
                // A location whose path is already present is ignored, so recording the same file
                // twice does not grow the group.
                if (!targets.Any(e => e.Path.Equals(path)))
                    targets = targets.Add(location);
            }

            public void AddCached(FileLocation location)
            {
                ArgumentChecker.CheckNotNull(location, "location");
                string path = location.Path;
                if (!cache.Any(y => y.Path.Equals(path)))
                    cache = cache.Add(location);
            }

            public bool IsCompleted()
            {
                // A group is complete as soon as any target has a compare entry at a different
                // path.
                if (targets.Any(e => IsPairCompleted(e)))
                    return true;
                return false;
            }

            private bool IsPairCompleted(FileLocation fileLocation)
            {
                FileLocation match = fileLocation;
                return cache.Any(e => !e.Path.Equals(match.Path));
            }
        }
    }
}
