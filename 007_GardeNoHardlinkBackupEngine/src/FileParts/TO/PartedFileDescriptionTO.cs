/*
 * Describes a file that is stored as checksum-named parts, and saves it as XML in a ".hfd" file.
 * Length, checksum, attributes and the ordered part list live in registered property slots of the
 * base class. Write and Read convert the description to and from that XML. WriteParts and
 * RestoreFileTo hand the actual part data to FilePartsWriter, in the first case to split a file
 * and in the second to rebuild it. GetPartsFileName gives each part a path under two folder levels
 * taken from its checksum, and WriteRestoreBat uses those paths in a command script.
 */
#region Using Directives

using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Transfer;
using GardeNo.Utilities;

#endregion

namespace GardeNo.HardlinkBackup.Engine.FileParts.TO
{
    #region Class PartedFileDescriptionTO

    [XmlRoot (ElementName = "filedescription")]
        [DataContract]
        public class PartedFileDescriptionTO : AbstractDeepTO, IEquatable<PartedFileDescriptionTO>
        {
            #region Constants

            public const string FILE_PARTS_EXTENSION = ".parts";
            public const string FILE_DESCRIPTION_EXTENSION = ".hfd";

            #endregion

            #region Properties and associated constants

            /// <summary>
            /// Registered with a default of 0, so a fresh or unread description reports length 0.
            /// </summary>
            public static readonly PropertyDefinition LENGTH_PROPERTY =
                PropertyDefinition.Register<long, PartedFileDescriptionTO>("Length", 0);

            [DataMember]
            [XmlAttribute("length")]
            public long Length
            {
                get
                {
                    return GetPropertyValue<long>(LENGTH_PROPERTY);
                }
                set
                {
                    SetPropertyValue(LENGTH_PROPERTY, value);
                }
            }


            /// <summary>
            /// Only the hex string is stored, and Checksum converts through it on every get and
            /// set, so changes made to a returned byte array are not kept.
            /// </summary>
            public static readonly PropertyDefinition CHECKSUM_PROPERTY =
                PropertyDefinition.Register<string, PartedFileDescriptionTO>("ChecksumAsString");

            [XmlIgnore]
            public byte[] Checksum
            {
                get
                {
                    return StringToChecksum(ChecksumAsString);
                }
                set
                {
                    ChecksumAsString = ChecksumToString(value);
                }
            }

            [DataMember]
            [XmlAttribute("checksum")]
            public string ChecksumAsString
            {
                get
                {
                    return GetPropertyValue<string>(CHECKSUM_PROPERTY);
                }
                set
                {
                    SetPropertyValue(CHECKSUM_PROPERTY, value);
                }
            }


            /// <summary>
            /// The factory delegate gives each instance its own empty FileAttributeData, so
            /// FileAttributes is not null before it is read or assigned.
            /// </summary>
            public static readonly PropertyDefinition FILE_ATTRIBUTES_PROPERTY =
                PropertyDefinition.Register<FileAttributeData, PartedFileDescriptionTO>(
                    "FileAttributes", delegate() { return new FileAttributeData(); });

            [DataMember]
            [XmlElement("fileattributes")]
            public FileAttributeData FileAttributes
            {
                get
                {
                    return GetPropertyValue<FileAttributeData>(FILE_ATTRIBUTES_PROPERTY);
                }
                set
                {
                    SetPropertyValue(FILE_ATTRIBUTES_PROPERTY, value);
                }
            }


            /// <summary>
            /// The default factory gives each instance its own empty collection.
            /// </summary>
            public static readonly PropertyDefinition PARTS_PROPERTY =
                PropertyDefinition.Register<ObservableCollection<PartDescriptionTO>, PartedFileDescriptionTO>(
                    "Parts", delegate() { return new ObservableCollection<PartDescriptionTO>(); });

            /// <summary>
            /// Parts has no setter, so XmlSerializer adds the deserialized part elements to the
            /// collection that the getter returns.
            /// </summary>
            [DataMember]
            [XmlArray(ElementName = "parts")]
            [XmlArrayItem(ElementName = "part", Type = typeof(PartDescriptionTO))]
            public ObservableCollection<PartDescriptionTO> Parts
            {
                get
                {
                    return GetPropertyValue<ObservableCollection<PartDescriptionTO>>(PARTS_PROPERTY);
                }
            }

            #endregion

            #region	Methods

            public void ReadFromFileAttributeData(IFileAttributeData fileAttributeData)
            {
                ArgumentChecker.CheckNotNull(fileAttributeData, "fileAttributeData");
                // Only a file's attributes are accepted; directory data fails this check.
                ArgumentChecker.CheckTrue(fileAttributeData.IsFile, "fileAttributeData.IsFile");

                // The attribute values are copied into the existing FileAttributes object instead
                // of replacing it.
                FileAttributes.CopyFrom(fileAttributeData);
            }

            public void Write(string fileName, FileSystem fileSystem = null)
            {
                ArgumentChecker.CheckNotNull(fileName, "fileName");

                if (fileSystem == null)
                    fileSystem = FileSystem.Instance;

                // The ".hfd" extension is added when missing, so "x" and "x.hfd" name the same
                // file, matching Read.
                if (!fileName.EndsWith(FILE_DESCRIPTION_EXTENSION))
                    fileName = fileName + FILE_DESCRIPTION_EXTENSION;

                string parent = PathUtilities.GetParentPath(fileName);

                fileSystem.EnsureDirectoryExists(parent);

                // FileMode.Create truncates any earlier description, and FileShare.None blocks
                // other readers until the writer is disposed.
                using (System.IO.TextWriter writer = new System.IO.StreamWriter(fileSystem.Open(fileName, System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None),
                    Encoding.UTF8))
                { 
                
                    XmlSerializer serializer = new XmlSerializer(typeof(PartedFileDescriptionTO));
                    serializer.Serialize(writer, this); 
                }
            }

            /// <summary>
            /// Here fileName is treated as a folder. The script is written as
            /// "&lt;folder&gt;\&lt;name&gt;.cmd", where name comes from PathUtilities.GetFileName.
            /// It copies the parts, in list order, to "..\&lt;name&gt;".
            /// </summary>
            public void WriteRestoreBat(string fileName, FileSystem fileSystem = null)
            {
                ArgumentChecker.CheckNotNull(fileName, "fileName");

                if (fileSystem == null)
                    fileSystem = FileSystem.Instance;

                string path = PathUtilities.GetFileName(fileName, true);
                string targetpath = ".." + PathUtilities.DIRECTORY_SEPARATOR+path;
                
                // A backslash is appended so that fileName is used as a directory when the script
                // name is joined to it.
                if (!fileName.EndsWith("\\"))
                    fileName = fileName +"\\";

                fileName = PathUtilities.CombinePaths(fileName, path +".cmd");
                
                string parent = PathUtilities.GetParentPath(fileName);

                fileSystem.EnsureDirectoryExists(parent);
                // An existing script is deleted first because the open below uses CreateNew, which
                // fails if the file exists.
                if (fileSystem.FileExists(fileName)){
                    fileSystem.DeleteFile(fileName,null);
                }
                    

                BatchCommandFileWriter bw = new BatchCommandFileWriter();
                bw.OpenFile(fileSystem.Open(fileName, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.ReadWrite, System.IO.FileShare.None),Encoding.Default);
                string lastPartChecksum = null;
                string partChecksum;
                foreach (PartDescriptionTO part in Parts)
                {
                    // The root is "" rather than null, so the path is relative to the script's
                    // folder, for example "0A\FF\0AFF12…".
                    partChecksum = GetPartsFileName("", part.Checksum);

                    // The first part is copied with a plain Copy command. Each later part uses
                    // CopyPart with "/B", so the order of Parts sets the order in the rebuilt
                    // file.
                    if (lastPartChecksum == null)
                    {
                        bw.WriteCommand(ShellCommands.Copy,new string[]{partChecksum,targetpath});
                    }
                    else
                    {
                        bw.WriteCommand(ShellCommands.CopyPart, new string[] { partChecksum, targetpath, "/B" });
                    }
                    lastPartChecksum = partChecksum;
                }
                bw.CloseFile();
            }

            public static PartedFileDescriptionTO Read(string fileName, FileSystem fileSystem = null)
            {
                ArgumentChecker.CheckNotNull(fileName, "fileName");

                if (fileSystem == null)
                    fileSystem = FileSystem.Instance;

                if (!fileName.EndsWith(FILE_DESCRIPTION_EXTENSION))
                    fileName = fileName + FILE_DESCRIPTION_EXTENSION;

                // A missing description file gives an empty new description instead of an
                // exception, so a caller cannot tell "missing" from "empty" by the result alone.
                if (!fileSystem.FileExists(fileName))
                    return new PartedFileDescriptionTO();

                try
                {
                    using (System.IO.TextReader reader = new System.IO.StreamReader(fileSystem.Open(fileName, System.IO.FileMode.Open, 
                        System.IO.FileAccess.Read, System.IO.FileShare.Read)))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(PartedFileDescriptionTO));
                        PartedFileDescriptionTO fileDescription = (PartedFileDescriptionTO) serializer.Deserialize(reader);

                        return fileDescription;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            /// <summary>
            /// Splits filename into parts through FilePartsWriter, passing comparefiles to its
            /// constructor, and returns the description that the writer built.
            /// </summary>
            public static PartedFileDescriptionTO WriteParts(string filename, string[] comparefiles, string targetfile = null,
                bool readSecurity = true, Progress.IProgressMonitor progressMonitor = null,
                FileSystem fileSystem = null)
            {
                FilePartsWriter writer = new FilePartsWriter(filename, fileSystem, comparefiles);
                writer.WriteFileParts(readSecurity, targetfile, progressMonitor);
                return writer.FileDescription;
            }

            public void RestoreFile(string filename, bool writeSecurity = false, Progress.IProgressMonitor progressMonitor = null, FileSystem fileSystem = null)
            {
                RestoreFileTo(filename, null, writeSecurity, progressMonitor, fileSystem);
            }

            public void RestoreFileTo(string filename, string targetfilename = null, bool writeSecurity = false, 
                Progress.IProgressMonitor progressMonitor = null, FileSystem fileSystem = null)
            {
                // No compare files are needed to restore. The writer is given this description to
                // rebuild from.
                FilePartsWriter writer = new FilePartsWriter(filename, fileSystem, new string[0]);
                writer.FileDescription = this;
                writer.RestoreFileParts(writeSecurity, targetfilename, progressMonitor);
            }


            /// <summary>
            /// Each byte becomes two uppercase hex digits, for example {0x0A, 0xFF} gives "0AFF". A
            /// null array gives null.
            /// </summary>
            public static string ChecksumToString(byte[] checksum)
            {
                if (checksum == null)
                    return null;

                StringBuilder sb = new StringBuilder();

                foreach (byte b in checksum)
                {
                    sb.Append(b.ToString("X2"));
                }

                return sb.ToString();
            }

            public static byte[] StringToChecksum(string checksumString)
            {
                if (checksumString == null)
                    return null;

                // Each pair of characters gives one byte, so an odd final character is ignored. A
                // non-hex pair makes byte.Parse throw a FormatException.
                byte[] checksum = new byte[checksumString.Length / 2];

                for (int i = 0; i < checksum.Length; i++)
                {
                    checksum[i] = byte.Parse(checksumString.Substring(i * 2, 2),
                        System.Globalization.NumberStyles.HexNumber);
                }

                return checksum;
            }


            /// <summary>
            /// A part's path is root\AB\CD\&lt;checksum&gt;, where AB and CD are the first two
            /// pairs of characters. For example, "0AFF12" gives root\0A\FF\0AFF12. If root is null,
            /// the path is relative.
            /// </summary>
            public static string GetPartsFileName(string root, string checksum)
            {
                ArgumentChecker.CheckNotNull(checksum, "checksum");

                // The checksum must have at least four characters, or Substring throws an
                // ArgumentOutOfRangeException.
                string subPath = PathUtilities.CombinePaths(checksum.Substring(0, 2), checksum.Substring(2, 2));

                if (root != null)
                    return PathUtilities.CombinePaths(PathUtilities.CombinePaths(root, subPath), checksum);
                else
                    return PathUtilities.CombinePaths(subPath, checksum);
            }

            #endregion

            /// <summary>
            /// Equality is decided entirely by the base class comparison.
            /// </summary>
            public bool Equals(PartedFileDescriptionTO other)
            {
                return base.Equals(other);
            }
        

    }

    #endregion
}
