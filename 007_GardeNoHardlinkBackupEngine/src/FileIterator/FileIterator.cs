/*
 * Provides a depth-first directory walk that hands out each step through one reused
 * FileIteratorFileInfo item. FileIterator keeps a stack of Level objects, one per open directory,
 * each holding its filtered and sorted children and the index of the next one. Each MoveNext
 * either enters the root, yields the next child of the top level (entering it when it is a
 * directory), or pops an exhausted level as finished. Filtering, hard-link reading and security
 * reading come from properties set before the walk. A separate helper hashes path strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardeNo.Utilities;
using GardeNo.IO.FileInfoFilter;

using GardeNo.IO.FileInfo;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.IO.FileAccess;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    /// <summary>
    /// A mutable item that is reused for every step. Initialize overwrites all of its fields, so a
    /// caller holding the reference sees it change on the next MoveNext.
    /// </summary>
    internal sealed class FileIteratorFileInfo : FileIteratorItem
    {
        private IFileInfo fileInfo;
        private String name;
        private IteratedFileType iteratedFileType = IteratedFileType.EnteringDirectory;
        private Int32 directory_depth;
        private Exception scanError;

        public FileIteratorFileInfo()
        {
            Reset();
        }

        public FileIteratorFileInfo(IFileInfo e, String name, Boolean isEntering, Int32 directory_depth,
            Exception scanError = null)
        {
            Initialize(e, name, isEntering, directory_depth, scanError);
        }

        public void Initialize(IFileInfo e, String name, Boolean isEntering, Int32 directory_depth,
            Exception scanError)
        {
            ArgumentChecker.CheckNotNull(e, nameof(e));
            ArgumentChecker.CheckNotNull(name, nameof(name));

            this.name = name;
            fileInfo = e;
            // Anything that is not a file becomes an entering or finishing directory according to
            // isEntering; a file is always File.
            iteratedFileType = e.FileType.IsFile()
                ? IteratedFileType.File
                : isEntering
                    ? IteratedFileType.EnteringDirectory
                    : IteratedFileType.FinishingDirectory;
            this.directory_depth = directory_depth;
            this.scanError = scanError;
        }

        /// <summary>
        /// Swaps in new file info but keeps the name, depth and scan error. The entering state is
        /// read before the swap, so a directory stays entering or finishing as it was.
        /// </summary>
        public void RefreshFileInfo(IFileInfo e)
        {
            ArgumentChecker.CheckNotNull(e, nameof(e));
            var isEntering = IsEntering;
            fileInfo = e;
            iteratedFileType = e.FileType.IsFile()
                ? IteratedFileType.File
                : isEntering
                    ? IteratedFileType.EnteringDirectory
                    : IteratedFileType.FinishingDirectory;
        }

        public void SetFinishingDirectory()
        {
            // Has no effect unless the current info is a directory.
            if (!fileInfo.FileType.IsDirectory())
                return;
            iteratedFileType = IteratedFileType.FinishingDirectory;
        }

        /// <summary>
        /// Returns to the empty state of the parameterless constructor, leaving FileInfo and Name
        /// null.
        /// </summary>
        public void Reset()
        {
            fileInfo = null;
            name = null;
            iteratedFileType = IteratedFileType.EnteringDirectory;
            directory_depth = 0;
            scanError = null;
        }

        public override IFileInfo FileInfo
        {
            get { return fileInfo; }
        }

        public override IteratedFileType IteratedFileType
        {
            get { return iteratedFileType; }
        }

        public override Int32 DirectoryDepth
        {
            get { return directory_depth; }
        }

        public override Exception ScanError
        {
            get { return scanError; }
        }

        public override String Name
        {
            get { return name; }
        }
    }

    /// <summary>
    /// Walks one directory tree depth first in FileNameComparer order: a directory is reported when entered and
    /// again when finished, its subdirectories (each walked in turn) and then its files in between. Names are
    /// relative to the root and start with the base name. A directory whose content SkipDirectory skips, or without
    /// that callback a symbolic link or junction, is entered and finished without its content.
    /// </summary>
    public class FileIterator : IFileIterator
    {
        private readonly IFileAccessInfoRead fileAccess;
        /// <summary>
        /// One Level for each directory entered and not yet finished. Its count gives the depth of
        /// the next child.
        /// </summary>
        private readonly Stack<Level> levels = new Stack<Level>();
        /// <summary>
        /// The single item returned as Current at every step.
        /// </summary>
        private readonly FileIteratorFileInfo current = new FileIteratorFileInfo();
        private Level currentLevel;
        /// <summary>
        /// Stays false until the first MoveNext; while it is false, Current is null.
        /// </summary>
        private bool started;

        /// <summary>
        /// Only stores its arguments, so nothing is read from disk until the first MoveNext.
        /// </summary>
        public FileIterator(String rootDirectory, String baseName, IFileAccessInfoRead fileAccess)
        {
            ArgumentChecker.CheckNotNull(rootDirectory, nameof(rootDirectory));
            ArgumentChecker.CheckNotNull(fileAccess, nameof(fileAccess));
            RootDirectory = rootDirectory;
            BaseName = baseName;
            this.fileAccess = fileAccess;
        }

        public String RootDirectory { get; }
        public String BaseName { get; }
        /// <summary>
        /// Hard-link data is read only for non-directory entries, and only while this is true.
        /// </summary>
        public Boolean ReadHardLinks { get; set; } = true;
        public Boolean ReadSecurityInfo { get; set; }
        public IFileInfoFilter FileInfoFilter { get; set; }
        /// <summary>
        /// Called with the entering item, its path and true. Returning true keeps that directory's
        /// content unlisted.
        /// </summary>
        public Func<IIteratedFileEntry, String, Boolean, Boolean> SkipDirectory { get; set; }
        /// <summary>
        /// Name of the directory whose finishing step was reported most recently; CompareTo orders
        /// iterators by it.
        /// </summary>
        public String LastCompletedDirectory { get; private set; }

        /// <summary>
        /// Counts of the current directory: the entry itself when it is a directory, else its parent.
        /// </summary>
        public Int32 CurrentSubDirectoryCount => currentLevel?.Children.Count(c => c.FileType.IsDirectory()) ?? 0;
        /// <summary>
        /// Recounts the current level's children on every read, because the counts are not cached.
        /// </summary>
        public Int32 CurrentDirectoryFileCount => currentLevel?.Children.Count(c => c.FileType.IsFile()) ?? 0;

        public IIteratedFileEntry Current => started ? current : null;
        Object IEnumerator.Current => Current;

        /// <summary>
        /// Trace for a root holding one file f: the first call enters the root at depth 0, the
        /// second yields f at depth 1, the third pops the root as finishing at depth 0, and the
        /// fourth returns false.
        /// </summary>
        public Boolean MoveNext()
        {
            if (!started)
            {
                started = true;
                // The root is always read as a directory, and a null BaseName becomes the empty
                // name.
                Enter(FileInfoFileAccessFactory.CreateFileInfo(RootDirectory, true, fileAccess), BaseName ?? String.Empty, 0);
                return true;
            }

            if (levels.Count == 0)
                return false;

            var level = levels.Peek();
            if (level.Next < level.Children.Count)
            {
                // Next is advanced before any descent, so when this level is on top again it
                // resumes at the following child.
                var child = level.Children[level.Next++];
                String name = PathUtilities.CombinePaths(level.Name, child.FileName);
                if (child.FileType.IsDirectory())
                    Enter(child, name, levels.Count);
                else
                {
                    current.Initialize(child, name, false, levels.Count, null);
                    currentLevel = level;
                }
                return true;
            }

            // After the pop, the depth equals the one the directory was entered with, and its
            // listing error is reported again on the finishing step.
            levels.Pop();
            current.Initialize(level.FileInfo, level.Name, false, levels.Count, level.Error);
            currentLevel = level;
            LastCompletedDirectory = level.Name;
            return true;
        }

        private void Enter(IFileInfo fileInfo, String name, Int32 depth)
        {
            // The level starts with the error carried by the file info itself; such a directory is
            // never listed.
            var level = new Level { FileInfo = fileInfo, Name = name, Error = fileInfo.Error };
            current.Initialize(fileInfo, name, true, depth, level.Error);
            // Without a callback, only entries whose type is exactly FileType.Directory are
            // listed.
            Boolean skip = SkipDirectory != null ? SkipDirectory(current, current.Path, true) : fileInfo.FileType != FileType.Directory;
            if (!skip && level.Error == null)
            {
                try
                {
                    level.Children = List(fileInfo.FilePath, name);
                }
                catch (Exception e)
                {
                    // A listing failure becomes the level's error, and the entering item is
                    // rebuilt so that it carries that error too.
                    level.Error = e;
                    current.Initialize(fileInfo, name, true, depth, e);
                }
            }
            // The level is pushed even when skipped or failed, so every entering step is followed
            // by a finishing one.
            levels.Push(level);
            currentLevel = level;
        }

        /// <summary>
        /// Builds the child list. FileInfoFilter may replace an entry or drop it by returning null,
        /// and it sees the relative name. The result is sorted with FileNameComparer, which weighs
        /// whether each name belongs to a directory.
        /// </summary>
        private List<IFileInfo> List(String directory, String name)
        {
            var children = new List<IFileInfo>();
            foreach (var entry in fileAccess.ListFileSystemEntries(directory, true, true, true, null, ReadSecurityInfo))
            {
                var fileInfo = FileInfoFileAccessFactory.CreateFileInfo(entry, fileAccess, ReadHardLinks && !entry.IsDirectory);
                if (FileInfoFilter != null)
                    fileInfo = FileInfoFilter.Filter(fileInfo, PathUtilities.CombinePaths(name, entry.FileName));
                if (fileInfo != null)
                    children.Add(fileInfo);
            }
            children.Sort((x, y) => FileNameComparer.CompareFileNames(x.FileName, x.FileType.IsDirectory(), true, y.FileName, y.FileType.IsDirectory(), true));
            return children;
        }

        /// <summary>
        /// On a directory being entered: its content is passed over and the next entry is its finishing one.
        /// </summary>
        public Boolean SkipCurrentDirectory()
        {
            // Works only right after an entering step. Moving Next to the child count makes the
            // following MoveNext pop the level and report it finishing.
            if (!started || levels.Count == 0 || !current.IsEntering)
                return false;
            var level = levels.Peek();
            level.Next = level.Children.Count;
            return true;
        }

        public void Reset()
        {
            // Clearing the stack and the started flag makes the next MoveNext walk again from the
            // root.
            levels.Clear();
            current.Reset();
            currentLevel = null;
            LastCompletedDirectory = null;
            started = false;
        }

        public void Dispose()
        {
            Reset();
        }

        public Int32 CompareTo(IFileIterator other)
        {
            // A null other sorts before this iterator; otherwise the order follows the names of
            // the last completed directories.
            return other == null ? 1 : FileNameComparer.CompareDirectoryNames(LastCompletedDirectory, false, other.LastCompletedDirectory, false);
        }

        private sealed class Level
        {
            public IFileInfo FileInfo;
            public String Name;
            public List<IFileInfo> Children = new List<IFileInfo>();
            public Int32 Next;
            public Exception Error;
        }
    }

    internal sealed class FileIteratorHashtableKeyHashGenerator
    {
        /// <summary>
        /// XORs each UTF-16 char into the value and then multiplies, wrapping modulo 2^32 in an
        /// unchecked context. Null gives 0, and the empty string gives the starting value.
        /// </summary>
        internal static UInt32 CreatePathHashCode(String text)
        {
            UInt32 hash = 0;

            if (text != null)
            {
                hash = 2166136261;
                for (Int32 i = 0; i < text.Length; i++)
                    hash = (text[i] ^ hash)*16777619;
            }

            return hash;
        }
    }
}
