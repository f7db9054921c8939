using System.IO;
using System.Security.AccessControl;

namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// Attributes of a file or directory.
    /// </summary>
    public interface IFileAttributeData
    {
        /// <summary>
        /// Attributes of this file. 
        /// </summary>
        FileAttributes Attributes { get; }


        /// <summary>
        /// Timestamp of file or directory contruction.
        /// </summary>
        System.DateTime CreationTime { get; }


        /// <summary>
        /// Timestamp of last file edit.
        /// </summary>
        System.DateTime ModificationTime { get; }


        /// <summary>
        /// Timestamp of last file access.
        /// </summary>
        System.DateTime AccessTime { get; }


        /// <summary>
        /// <c>True</c> if the object's security has inherited permissions.
        /// </summary>
        bool HasInheritedPermissions { get; }


        /// <summary>
        /// Security access control lists.
        /// </summary>
        FileSystemSecurity FileSystemSecurity { get; }
        
        
        /// <summary>
        /// Security descriptor.
        /// </summary>
        string SecurityDescription { get; }
    }
}
