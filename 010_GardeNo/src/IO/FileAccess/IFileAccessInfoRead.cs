/*
 * Adds detailed entry information to the read-only file access: the capabilities of the file
 * system under a path, IFileSystemEntryInfo objects for single entries or whole directory
 * listings, and a file's alternate data streams.
 */
using System.Collections.Generic;

namespace GardeNo.IO.FileAccess
{
    /// <summary>File access for reading file system entry information.</summary>
    public interface IFileAccessInfoRead : IFileAccessBasicRead, IFileAccess
    {
        FileSystemCapabilities GetFileSystemCapabilities(string path, bool forceCheck = false);
        FileSystemCapabilities CheckFileSystemCapabilities(string path, FileSystemCapability requested, bool allowChecks);
        IEnumerable<IFileSystemEntryInfo> ListFileSystemEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null, bool securityInfo = false);
        IFileSystemEntryInfo GetFileSystemEntryInfo(string path, bool securityInfo = false);
        string[] GetAlternativeDataStreams(string path, bool names);
    }
}
