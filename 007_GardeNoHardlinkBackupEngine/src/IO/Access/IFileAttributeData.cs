/*
 * Marked obsolete; holds file attributes, creation, modification and access times, a flag for
 * inherited permissions, the FileSystemSecurity object and a textual security description, with no
 * methods.
 */
namespace GardeNo.HardlinkBackup.Engine.IO.Access
{
    using System;
    using System.IO;
    using System.Security.AccessControl;
    
    /// <summary>
    /// File attributes
    /// </summary>
    [Obsolete]
    public interface IFileAttributeData
    {
        #region Properties

        FileAttributes Attributes { get; }

        DateTime CreationTime { get; }

        DateTime ModificationTime { get; }

        DateTime AccessTime { get; }

        bool HasInheritedPermissions { get;  }

        FileSystemSecurity FileSystemSecurity { get; }

        string SecurityDescription { get; }

        #endregion Properties
    }
}
