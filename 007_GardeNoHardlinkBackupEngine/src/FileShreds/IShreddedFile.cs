/*
 * Describes a file split into shreds: its paths, length, block length, checksum and attributes. It
 * counts shreds by origin, looks them up by checksum or index, and enumerates them. It can also
 * return its shreds as a set or subtract them from another set.
 */
using System.Collections.Generic;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;

namespace GardeNo.HardlinkBackup.Engine.FileShreds
{
    public interface IShreddedFile : IEnumerable<FileShred>
    {
        System.Version Version { get; }
        string FilePath { get; }
        string ShreddedFilePath { get; }
        long Length { get; }
        int BlockLength { get; }
        byte[] Checksum { get; }
        string ChecksumAsString { get; }
        IFileAttributes FileAttributes { get; }
        int ShredsCount { get; }
        int SingleShredsCount { get; }
        int SharedShredsCount { get; }
        int DuplicateShredsCount { get; }

        bool ContainsShred(string checksum);

        /// <summary>
        /// The indices come back through an out array because one checksum can occur at more than
        /// one position. shredLength defaults to -1.
        /// </summary>
        FileShred GetFileShred(out int[] indices, string checksum, int shredLength = -1);
        FileShred GetFileShred(int index);

	    ISet<FileShred> GetShredSet();

        int SubtractFrom(ISet<FileShred> shreds);

        string GetShredFileName(string checksum);

        IFileInfo CreateShreddedFileInfo();
    }
}
