/*
 * A serializable, immutable description of a volume: name, path, serial, maximum name-component
 * length and file-system name, plus fourteen capability booleans. The constructor packs every true
 * capability into one bit of a private flags field. Each capability property unpacks its bit again
 * through HasAttribute, so all the booleans are stored as a single int.
 */
#region Using Directives

using System;
using GardeNo.Utilities;

#endregion

namespace GardeNo.HardlinkBackup.Engine.IO
  {
  [Serializable]
  public class VolumeInformation:IVolumeInformation
    {
    private readonly string m_fullPath;
    private readonly string m_name;
    private readonly string m_serial;
    private readonly string m_fileSystemName;
    /// <summary>
    /// The longest single path component, stored as given.
    /// </summary>
    private readonly int m_maximumComponentLength;
    /// <summary>
    /// Starts as None (0) because it has no initializer. The constructor only ever ORs bits in and
    /// never clears them.
    /// </summary>
    private readonly VolumeInfoAttributes m_attributes;

    [Serializable]
    [Flags]
    private enum VolumeInfoAttributes:int
      {
      None = 0,
      CaseSensitiveSearch                         =  0x00000001,
      CasePreservedNames                          =  0x00000002,
      UnicodeOnDisk                               =  0x00000004,
      PersistentAcls                              =  0x00000008,
      Compression                                 =  0x00000010,
      VolumeQuotas                                =  0x00000020,
      SupportsSparseFiles                         =  0x00000040,
      SupportsReparsePoints                       =  0x00000080,
      SupportsRemoteStorage                       =  0x00000100,
      VolumeIsCompressed                          =  0x00008000,
      SupportsObjectIds                           =  0x00010000,
      SupportsEncryption                          =  0x00020000,
      NamedStreams                                =  0x00040000,
      ReadOnlyVolume                              =  0x00080000,
      SequentialWriteOnce                         =  0x00100000,
      SupportsTransactions                        =  0x00200000,
      SupportsHardLinks                           =  0x00400000,
      SupportsExtendedAttributes                  =  0x00800000,
      SupportsOpenByFileId                        =  0x01000000,
      SupportsUsnJournal                          =  0x02000000,
      }

    /// <summary>
    /// The argument order differs from the bit order of the enum, so each boolean is matched to its
    /// flag by the if blocks below, not by position. Example: preservesCase and supportsHardLinks
    /// true, all others false, gives 0x2 | 0x400000 = 0x400002.
    /// </summary>
    public VolumeInformation(string name, string fullPath, string serialNumber, int maximumComponentLength, string fileSystemName, bool preservesCase,
	    bool supportsCaseSensitiveFileNames, bool supportsFileCompression, bool supportsNamedStreams, bool hasPersistentAccessControlLists,
	    bool isReadOnly, bool supportsEncryption, bool supportsObjectIdentifiers, bool supportsReparsePoints, bool supportsHardLinks,
      bool supportsSparseFiles, bool supportsUnicodeFileNames, bool isCompressed, bool supportsDiskQuotas)
      {
      m_name=name;
      // The path is stored as returned by GetShortPath, so FullPath may not equal the argument
      // text.
      m_fullPath=fullPath.GetShortPath();
      m_serial=serialNumber;
      m_maximumComponentLength=maximumComponentLength;
      m_fileSystemName=fileSystemName;

      // preservesCase maps to CasePreservedNames and supportsCaseSensitiveFileNames maps to
      // CaseSensitiveSearch. The flag names differ from the parameter names, so these pairings are
      // what the getters below rely on.
      if(preservesCase)
        {
        m_attributes |= VolumeInfoAttributes.CasePreservedNames;
        }

      if(supportsCaseSensitiveFileNames)
        {
        m_attributes |= VolumeInfoAttributes.CaseSensitiveSearch;
        }

      if(supportsFileCompression)
        {
        m_attributes |= VolumeInfoAttributes.Compression;
        }

      if(supportsNamedStreams)
        {
        m_attributes |= VolumeInfoAttributes.NamedStreams;
        }

      if(hasPersistentAccessControlLists)
        {
        m_attributes |= VolumeInfoAttributes.PersistentAcls;
        }

      if(isReadOnly)
        {
        m_attributes |= VolumeInfoAttributes.ReadOnlyVolume;
        }

      if(supportsEncryption)
        {
        m_attributes |= VolumeInfoAttributes.SupportsEncryption;
        }

      if(supportsObjectIdentifiers)
        {
        m_attributes |= VolumeInfoAttributes.SupportsObjectIds;
        }

      if(supportsReparsePoints)
        {
        m_attributes |= VolumeInfoAttributes.SupportsReparsePoints;
        }

      if(supportsHardLinks)
        {
        m_attributes |= VolumeInfoAttributes.SupportsHardLinks;
        }

      if(supportsSparseFiles)
        {
        m_attributes |= VolumeInfoAttributes.SupportsSparseFiles;
        }

      if(supportsUnicodeFileNames)
        {
        m_attributes |= VolumeInfoAttributes.UnicodeOnDisk;
        }

      // isCompressed describes the volume itself and sets VolumeIsCompressed. It is separate from
      // supportsFileCompression, which sets Compression.
      if(isCompressed)
        {
        m_attributes |= VolumeInfoAttributes.VolumeIsCompressed;
        }

      if(supportsDiskQuotas)
        {
        m_attributes |= VolumeInfoAttributes.VolumeQuotas;
        }
      }

    private bool HasAttribute(VolumeInfoAttributes attr)
      {
      // True only when every bit of attr is set. Example: with 0x42 stored, SupportsSparseFiles
      // (0x40) gives 0x42 & 0x40 = 0x40, so true; CaseSensitiveSearch (0x1) gives 0, so false.
      // Passing None always gives true.
      return (m_attributes & attr)==attr;
      }
    public string     Name {                    get {return m_name;}}
    public string     FullPath{                 get {return m_fullPath;}}
    /// <summary>
    /// Returns the serial number string given to the constructor.
    /// </summary>
    public string     Guid {                    get {return m_serial;}}
    public int        MaximumComponentLength { get {return m_maximumComponentLength;}}
    public string     FileSystemName {          get {return m_fileSystemName;}}
    
    /// <summary>
    /// Each getter below must test the same flag that its constructor parameter set, or the value
    /// reads back wrong.
    /// </summary>
    public bool       PreservesCase {           get {return HasAttribute(VolumeInfoAttributes.CasePreservedNames);}}
    public bool       SupportsCaseSensitiveFileNames { get {return HasAttribute(VolumeInfoAttributes.CaseSensitiveSearch);}}
    public bool       SupportsFileCompression { get {return HasAttribute(VolumeInfoAttributes.Compression);}}
    public bool       SupportsNamedStreams { get {return HasAttribute(VolumeInfoAttributes.NamedStreams);}}
    public bool       HasPersistentAccessControlLists { get {return HasAttribute(VolumeInfoAttributes.PersistentAcls);}}
    public bool       IsReadOnly { get {return HasAttribute(VolumeInfoAttributes.ReadOnlyVolume);}}
    public bool       SupportsEncryption { get {return HasAttribute(VolumeInfoAttributes.SupportsEncryption);}}
    public bool       SupportsObjectIdentifiers { get {return HasAttribute(VolumeInfoAttributes.SupportsObjectIds);}}
    public bool       SupportsReparsePoints { get {return HasAttribute(VolumeInfoAttributes.SupportsReparsePoints);}}
    public bool       SupportsHardLinks { get {return HasAttribute(VolumeInfoAttributes.SupportsHardLinks);}}
    public bool       SupportsSparseFiles { get {return HasAttribute(VolumeInfoAttributes.SupportsSparseFiles);}}
    public bool       SupportsUnicodeFileNames { get {return HasAttribute(VolumeInfoAttributes.UnicodeOnDisk);}}
    public bool       IsCompressed { get {return HasAttribute(VolumeInfoAttributes.VolumeIsCompressed);}}
    public bool       SupportsDiskQuotas { get {return HasAttribute(VolumeInfoAttributes.VolumeQuotas);}}
    }
  }
