/*
 * Declares a read-only set of file attribute values with three timestamps and a textual security
 * description, comparable for equality, able to apply its security to an ObjectSecurity for chosen
 * sections, and ordered by modification time.
 */
namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    using GardeNo.Utilities;
    using System;
    using System.IO;
    using System.Security.AccessControl;

    /// <summary>
    /// File attributes
    /// </summary>
    public interface IFileAttributes : IEquatable<IFileAttributes>
    {
        #region Properties

        FileAttributes Attributes { get; }

        DateTime CreationTime { get; }

        DateTime ModificationTime { get; }

        DateTime AccessTime { get; }

        string SecurityDescription { get; }

        #endregion Properties

        void ApplySecurityDescriptorTo(ObjectSecurity objectSecurity, AccessControlSections includeSections);

        int CompareModificationTimeTo(IFileAttributes other);
        
    }
}
