/*
 * Describes a data store: read-only version, storage format, revision and file counts, plus three
 * counters for version and alias sizes and alias count that callers may also set.
 */
using System;
using GardeNo.Net;

namespace GardeNo.HardlinkBackup.Engine.DS
{
    public interface IDataStoreInfo
    {
        Version Version { get; }
        string VersionAsString { get; }
        StorageFormat StorageFormat { get; }
        long StoreRevision { get; }
        long FileCount { get; }
        long FileVersionCount { get; }
        long FileAliasCount { get; set; }
        long FileVersionSize { get; set; }
        long FileAliasSize { get; set; }
    }

    /// <summary>
    /// The values are separate bits and can be combined. For example, Compressed | Alias is 17, and
    /// Normal (0) means no flag is set.
    /// </summary>
    [Flags]
    [Serializable]
    public enum StorageFormat : byte
    {
        Normal = 0,
        Compressed = 1,
        Encrypted = 2,
        Alias = 16
    }
}
