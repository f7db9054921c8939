/*
 * Describes one step of a directory walk: a file, or entering or finishing a directory. It carries
 * the entry's names, path, depth and any scan error raised for it.
 */
using System;
using GardeNo.IO.FileInfo;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    public interface IIteratedFileEntry
    {
        IFileInfo FileInfo { get; }
        IteratedFileType IteratedFileType { get; }
        bool IsEntering { get; }
        bool IsDirectory { get; }
        bool IsFile { get; }
        string Name { get; }
        string Path { get; }
        string Directory { get; }
        string DirectoryName { get; }
        int DirectoryDepth { get; }
        bool HasScanError { get; }
        Exception ScanError { get; }
    }
}
