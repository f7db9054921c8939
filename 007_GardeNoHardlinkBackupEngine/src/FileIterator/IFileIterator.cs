/*
 * Enumerates iterated file entries below a root directory and can be compared with other
 * iterators. It reports per-directory counts and the last completed directory, holds a file-info
 * filter, and offers ways to skip the current directory or chosen ones.
 */
using System;
using System.Collections.Generic;
using GardeNo.IO.FileInfoFilter;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    public interface IFileIterator : IEnumerator<IIteratedFileEntry>, IComparable<IFileIterator>
    {
        string BaseName { get; }
        string RootDirectory { get; }
        int CurrentSubDirectoryCount { get; }
        int CurrentDirectoryFileCount { get; }
        string LastCompletedDirectory { get; }
        IFileInfoFilter FileInfoFilter { get; set; }
        bool SkipCurrentDirectory();
        Func<IIteratedFileEntry, string, bool, bool> SkipDirectory { get; set; }

    }
}
