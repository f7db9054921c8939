/*
 * Describes an entry with a FillLevel flag set that records which properties are filled. It also
 * holds a writable checksum, alternate streams, link targets and an attached Extended object.
 * Instances are comparable, so lists of them can be sorted. The CopyTo variants give an entry
 * under a new path, optionally with another FileType and with target paths or stream names.
 */
using System;
using GardeNo.IO.FileAccess;

namespace GardeNo.IO.FileInfo {
    /// <summary>Informationen zu einem Dateisystemeintrag.</summary>
    public interface IFileInfo : IComparable<IFileInfo> {
        string FilePath { get; }
        string FileName { get; }
        string DirectoryPath { get; }
        FileType FileType { get; }
        IFileAttributes Attributes { get; }
        bool HasError { get; }
        Exception Error { get; }
        long Length { get; }
        byte[] Checksum { get; set; }
        string ChecksumAsString { get; set; }
        string[] AlternativeDataStreamNames { get; }
        string[] AlternativeDataStreamFilePaths { get; }
        string[] TargetPaths { get; }
        object Extended { get; set; }
        T GetExtended<T>();
        FileInfoFillLevel FillLevel { get; }
        bool IsFillLevelAtLeast(FileInfoFillLevel fillLevel);
        IFileInfo CopyTo(string path);
        IFileInfo CopyTo(FileType fileType, string path, params string[] targetPaths);
        IFileInfo CopyToWithStreams(FileType fileType, string path, params string[] streamNames);
        void CopySecurityFrom(IFileInfo source);
        void CopyChecksumFrom(IFileInfo source);
    }
}
