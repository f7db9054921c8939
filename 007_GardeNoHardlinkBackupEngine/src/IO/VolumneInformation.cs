/*
 * Holds a fixed snapshot of a volume's name, serial number, file system name, largest name
 * component length and capability flags. It implements IVolumneInformation. Every value is passed
 * to the constructor, and the private setters keep the object from changing afterward. The
 * [Serializable] attribute allows the snapshot to be binary-serialized.
 */
#region Using Directives

using System;

#endregion

namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// Basic implementation of IVolumneInformation interface
    /// </summary>
    [Serializable]
    public class VolumneInformation : IVolumneInformation
    {
        /// <summary>
        /// Each argument is stored unchanged in the property of the same name. No value is checked,
        /// so null strings or a zero or negative component length are kept as they are given.
        /// </summary>
        public VolumneInformation(string name, string serialNumber, int maximumComponentLength, string fileSystemName, bool preservesCase,
                                  bool supportsCaseSensitiveFileNames, bool supportsFileCompression,
                                  bool supportsNamedStreams, bool hasPersistentAccessControlLists, bool isReadOnly,
                                  bool supportsEncryption, bool supportsObjectIdentifiers, bool supportsReparsePoints,
                                  bool supportsSparseFiles, bool supportsUnicodeFileNames, bool isCompressed, bool supportsDiskQuotas)
        {
            Name = name;
            SerialNumber = serialNumber;
            MaximumComponentLength = maximumComponentLength;
            FileSystemName = fileSystemName;
            PreservesCase = preservesCase;
            SupportsCaseSensitiveFileNames = supportsCaseSensitiveFileNames;
            SupportsFileCompression = supportsFileCompression;
            SupportsNamedStreams = supportsNamedStreams;
            HasPersistentAccessControlLists = hasPersistentAccessControlLists;
            IsReadOnly = isReadOnly;
            SupportsEncryption = supportsEncryption;
            SupportsObjectIdentifiers = supportsObjectIdentifiers;
            SupportsReparsePoints = supportsReparsePoints;
            SupportsSparseFiles = supportsSparseFiles;
            SupportsUnicodeFileNames = supportsUnicodeFileNames;
            IsCompressed = isCompressed;
            SupportsDiskQuotas = supportsDiskQuotas;
        }

        #region IVolume members

        /// <summary>
        /// Each setter is private, so only the constructor assigns values and an instance never
        /// changes after it is built.
        /// </summary>
        public string Name { get; private set; }

        public string SerialNumber { get; private set; }
        
        public int MaximumComponentLength { get; private set; }

        public string FileSystemName { get; private set; }
        
        public bool PreservesCase { get; private set; }

        public bool SupportsCaseSensitiveFileNames { get; private set; }

        public bool SupportsFileCompression { get; private set; }

        public bool SupportsNamedStreams { get; private set; }
        
        public bool HasPersistentAccessControlLists { get; private set; }

        public bool IsReadOnly { get; private set; }

        public bool SupportsEncryption { get; private set; }
        
        public bool SupportsObjectIdentifiers { get; private set; }

        public bool SupportsReparsePoints { get; private set; }

        public bool SupportsSparseFiles { get; private set; }

        public bool SupportsUnicodeFileNames { get; private set; }

        public bool IsCompressed { get; private set; }

        public bool SupportsDiskQuotas { get; private set; }
        #endregion
    }
}
