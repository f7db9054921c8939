/*
 * Declares a read-only view of an entry's attributes, times and security, marked obsolete.
 */
using System;
using System.Security.AccessControl;

namespace GardeNo.IO.FileAccess
{
    /// <summary>
    /// The Obsolete attribute makes each use of this interface raise a compiler warning.
    /// </summary>
    [Obsolete]
    public interface IFileAttributeData
    {
        System.IO.FileAttributes Attributes { get; }
        DateTime CreationTime { get; }
        DateTime ModificationTime { get; }
        DateTime AccessTime { get; }
        bool HasInheritedPermissions { get; }
        FileSystemSecurity FileSystemSecurity { get; }
        string SecurityDescription { get; }
    }
}
