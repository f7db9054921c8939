/*
 * Chains one FileIterator per source root into a single enumeration. Roots are sorted by key, and
 * each is walked to completion before the next is opened. A synthetic root entry is reported
 * before the first root and again after the last. MoveNext drives a small state machine that
 * decides whether Current is that synthetic entry or the inner iterator's entry. The filter, skip
 * callback, hard-link flag and security flag are stored here and copied into each new
 * FileIterator, and OnFileIteratorConfigured receives each iterator before it is advanced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.IO.FileInfoFilter;
using GardeNo.Utilities;
using static GardeNo.IO.FileInfo.FileInfoFactory;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    public class MultiRootFileIterator : IFileIterator
    {
        /// <summary>
        /// Raised once per root, right after its FileIterator is built and configured, with the
        /// root path and that volume's capabilities; it runs before the new iterator is advanced.
        /// </summary>
        public event Action<string, FileSystemCapabilities, FileIterator> OnFileIteratorConfigured;

        private readonly IFileAccessInfoRead fileAccess;

        private IFileInfoFilter fileInfoFilter = ConstantFileInfoFilter.TRUE_FILTER;
        private bool readHardLinks = true;
        private bool readSecurityInfo = true;

        private Func<IIteratedFileEntry, string, bool, bool> skipDirectory;
        private IteratorState state;

        private IEnumerator<KeyValuePair<string, string>> rootEnumerator;
        private FileIterator fileIterator;
        /// <summary>
        /// Keeps its value when the current inner iterator reports null or empty, so it carries
        /// over from one root to the next.
        /// </summary>
        private string lastCompletedDirectory;

        private static readonly Comparer comparer = new Comparer();

        /// <summary>
        /// One shared entry serves as both the start and the end marker. Reset sets its third
        /// argument to true, and the end of MoveNext sets it to false; its file info, name and
        /// depth never change.
        /// </summary>
        private readonly FileIteratorFileInfo directoryFileEntry =
            new FileIteratorFileInfo(CreateFileInfo(default(FileType),
                                                  "root",
                                                  DateTime.MinValue,
                                                  0L,
                                                  null,
                                                  Array.Empty<string>()),
                                   string.Empty,
                                   true,
                                   0,
                                   null);

        public MultiRootFileIterator(IFileAccessInfoRead fileAccess,
                                     params KeyValuePair<string, string>[] rootPaths)
        {
            ArgumentChecker.CheckNotNull(fileAccess, nameof(fileAccess));

            this.fileAccess = fileAccess;

            // ToArray copies the array so the sort below doesn't reorder the caller's array; a
            // null array throws here.
            rootPaths = rootPaths.ToArray();
            // Roots are ordered by key, so the walk order doesn't depend on the order they were
            // passed in.
            Array.Sort(rootPaths, comparer);
            rootEnumerator = rootPaths.Cast<KeyValuePair<string, string>>().GetEnumerator();
        }

        public bool ReadHardLinks
        {
            get => readHardLinks;
            set
            {
                readHardLinks = value;

                if (fileIterator == null) return;

                // Turning hard links on while a root is open rechecks that root's capabilities, so
                // the flag is only enabled on volumes that don't report hard links as unsupported;
                // the stored value still applies to later roots.
                if (value)
                {
                    var hardLinksSupported =
                        !fileAccess.GetFileSystemCapabilities(fileIterator.RootDirectory)
                                   .IsUnsupported(FileSystemCapability.SupportsHardLinkRead);
                    fileIterator.ReadHardLinks = hardLinksSupported;
                }
                else
                    fileIterator.ReadHardLinks = false;
            }
        }

        public bool ReadSecurityInfo
        {
            get => readSecurityInfo;
            set
            {
                readSecurityInfo = value;

              // Unlike the hard-link flag, this is passed through without a capability check.
              if (fileIterator != null)
                fileIterator.ReadSecurityInfo = value;
            }
        }

        public void Dispose()
        {
            // Reset disposes and clears the current FileIterator before the root enumerator itself
            // is disposed.
            Reset();
            rootEnumerator.Dispose();
        }

        public bool MoveNext()
        {
            // Once the end entry has been offered, every further call returns false until Reset.
            if (state == IteratorState.AfterLast) return false;

            while (true)
            {
                // Entries from the current root come first; only when it is exhausted, or none is
                // open yet, does the loop open the next root.
                if (fileIterator != null && fileIterator.MoveNext())
                {
                    state = IteratorState.Running;
                    // If the inner iterator reports null or empty, the previous value is kept:
                    // "C:\a" followed by an empty string leaves "C:\a".
                    lastCompletedDirectory = string.IsNullOrEmpty(fileIterator.LastCompletedDirectory)
                                                 ? lastCompletedDirectory
                                                 : fileIterator.LastCompletedDirectory;
                    return true;
                }

                if (rootEnumerator.MoveNext())
                {
                    // Started is set only for the very first root, when no iterator existed yet;
                    // later roots go straight to Running, so the start entry is offered once.
                    state = fileIterator == null ? IteratorState.Started : IteratorState.Running;

                    fileIterator?.Dispose();
                    var rootPath = rootEnumerator.Current.Value;
                    // Key is passed as the iterator's second argument, and Value is the root path
                    // it walks. Filter and skip callback are copied at creation, so later changes
                    // to FileInfoFilter or SkipDirectory reach only roots opened afterwards.
                    fileIterator = new FileIterator(rootPath, rootEnumerator.Current.Key, fileAccess)
                    {
                        FileInfoFilter = fileInfoFilter,
                        SkipDirectory = SkipDirectory,
                        ReadSecurityInfo = readSecurityInfo
                    };
                    var fileSystemCapabilities = fileAccess.GetFileSystemCapabilities(rootPath);
                    var hardLinksSupported =
                        !fileSystemCapabilities.IsUnsupported(FileSystemCapability.SupportsHardLinkRead);
                    // Hard links are read only when they are requested and this root's volume
                    // doesn't report them as unsupported.
                    fileIterator.ReadHardLinks = readHardLinks && hardLinksSupported;

                    OnFileIteratorConfigured?.Invoke(rootPath, fileSystemCapabilities, fileIterator);

                    // The start entry is returned only if the filter gives a non-null result;
                    // otherwise the loop continues and returns the first entry of this root
                    // instead.
                    if (state == IteratorState.Started
                        && fileInfoFilter.Filter(directoryFileEntry.FileInfo,
                                                 directoryFileEntry.Name,
                                                 null)
                        != null)
                        return true;
                }
                else
                {
                    // With no roots at all, the first call lands here directly, so only the end
                    // entry is offered and never a start entry.
                    state = IteratorState.AfterLast;
                    // Setting the third argument to false turns the shared entry into the end
                    // marker that Current returns in the AfterLast state.
                    directoryFileEntry.Initialize(directoryFileEntry.FileInfo,
                                                       directoryFileEntry.Name,
                                                       false,
                                                       directoryFileEntry.DirectoryDepth,
                                                       null);

                    // The return value reflects only the filter; the state is already AfterLast,
                    // so the next call returns false either way.
                    return fileInfoFilter.Filter(directoryFileEntry.FileInfo,
                                                 directoryFileEntry.Name,
                                                 null)
                           != null;
                }
            }
        }

        public void Reset()
        {
            // Restores the start marker and rewinds to the first sorted root; the next MoveNext
            // opens a fresh FileIterator for it.
            state = IteratorState.BeforeFirst;
            directoryFileEntry.Initialize(directoryFileEntry.FileInfo,
                                               directoryFileEntry.Name,
                                               true,
                                               directoryFileEntry.DirectoryDepth,
                                               null);
            rootEnumerator.Reset();
            if (fileIterator != null)
            {
                fileIterator.Dispose();
                fileIterator = null;
            }
        }

        public IIteratedFileEntry Current
        {
            get
            {
                switch (state)
                {
                    case IteratorState.Started:
                    case IteratorState.AfterLast:
                        return directoryFileEntry;

                    case IteratorState.Running:
                        return fileIterator.Current;
                }

                // Reached in BeforeFirst, before any MoveNext has succeeded, so there is no
                // current entry.
                return null;
            }
        }

        object IEnumerator.Current => Current;

        public int CompareTo(IFileIterator other)
        {
            // A null other sorts before this iterator. Otherwise iterators are ordered by their
            // last completed directory, with false passed for both flags, unlike the root sort,
            // which passes true.
            if (other == null) return 1;

            return FileNameComparer.CompareDirectoryNames(LastCompletedDirectory,
                                                          false,
                                                          other.LastCompletedDirectory,
                                                          false);
        }

        public string BaseName
        {
            get
            {
                switch (state)
                {
                    case IteratorState.Running:
                        return fileIterator.BaseName;
                    default:
                        // Null whenever Current is the synthetic start or end entry, or iteration
                        // hasn't started.
                        return null;
                }
            }
        }

        public string RootDirectory => fileIterator?.RootDirectory;

        /// <summary>
        /// Zero when no root has been opened yet.
        /// </summary>
        public int CurrentSubDirectoryCount => fileIterator?.CurrentSubDirectoryCount ?? 0;

        public int CurrentDirectoryFileCount => fileIterator?.CurrentDirectoryFileCount ?? 0;

        public string LastCompletedDirectory => lastCompletedDirectory;

        public IFileInfoFilter FileInfoFilter
        {
            get => fileInfoFilter;
            set => fileInfoFilter = value;
        }

        public bool SkipCurrentDirectory()
        {
            // Returns false before any root is opened; otherwise the decision is left to the
            // current FileIterator.
            return fileIterator != null && fileIterator.SkipCurrentDirectory();
        }

        public Func<IIteratedFileEntry, string, bool, bool> SkipDirectory
        {
            get => skipDirectory;
            set => skipDirectory = value;
        }

        #region Nested type: IteratorState

        /// <summary>
        /// BeforeFirst means nothing has been returned yet. Started means Current is the start
        /// marker and the first root's iterator is ready. Running means Current comes from the
        /// inner iterator. AfterLast means Current is the end marker.
        /// </summary>
        private enum IteratorState
        {
            BeforeFirst,
            Started,
            Running,
            AfterLast
        }

        #endregion

        #region Nested type: Comparer

        private sealed class Comparer : IComparer<KeyValuePair<string, string>>
        {
            public int Compare(KeyValuePair<string, string> x, KeyValuePair<string, string> y)
            {
                // Orders roots by key only; values play no part, and Array.Sort is unstable, so
                // roots with equal keys keep no defined order.
                return FileNameComparer.CompareDirectoryNames(x.Key, true, y.Key, true);
            }
        }

        #endregion
    }
}
