using System;
using System.Security.AccessControl;

namespace GardeNo.IO.FileAccess
{
    /// <summary>Attributes, times and security description of a file system entry.</summary>
    public interface IFileAttributes
    {
        System.IO.FileAttributes Attributes { get; }
        DateTime CreationTime { get; }
        DateTime ModificationTime { get; }
        DateTime AccessTime { get; }
        string SecurityDescription { get; }
        FileSystemSecurity ApplySecurityDescriptorTo(FileSystemSecurity fileSystemSecurity);
    }
}
