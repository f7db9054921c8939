/*
 * Holds a backup job definition as registered property values and moves it to and from XML files:
 * targets, source directories, mode, options, clean-up rules, notifications and scheduling. Target
 * paths are stored as entered, so they may be relative or contain environment variables. The
 * absolute accessors resolve them against the folder of FileName, which Read and Write set but the
 * XML never holds; without it, relative targets stay relative. Read falls back to a compatibility
 * deserializer when XmlSerializer fails. FindAllBackupDefinitions uses Read on files with the hbd
 * extension across a directory tree, optionally in parallel. Source directories live in an
 * observable collection that XML reaches only through an array property.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.IO.FileAccess;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Win32;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
    /// <summary>
    /// The XML root element is "backup" in a versioned namespace, and the element names come from
    /// the attributes on the accessors below.
    /// </summary>
    [XmlRoot(ElementName = "backup", Namespace = "http://www.hardlinkbackup.com/backupdefinition/V3")]
    [DataContract]
    [Serializable]
    public class BackupDefinitionTO : AbstractDeepTO, IEquatable<BackupDefinitionTO>
    {
        #region Constants

        /// <summary>
        /// Matched case-insensitively against each entry's extension when directories are searched;
        /// Write and Read neither add nor check it.
        /// </summary>
        public const string DEFAULT_FILENAME_EXTENSION = "hbd";

        /// <summary>
        /// Deepest level FindAllBackupDefinitions searches: the start directory is level 0, so the
        /// search covers the start plus five levels of subdirectories beneath it.
        /// </summary>
        public const int MAX_BACKUPDEFINITION_RECURSION_DEPTH = 5;

        /// <summary>
        /// Prefix of the registered property names (they follow the XML element names).
        /// </summary>
        private const string NAMESPACE = "";

        #endregion

        #region Constructor

        public BackupDefinitionTO()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Registered under its member name, not an XML element name, because FileName is excluded
        /// from the XML. Read and Write fill it with the path used, and that path is the base for
        /// resolving relative targets.
        /// </summary>
        public static readonly PropertyDefinition FILE_NAME_PROPERTY = PropertyDefinition.Register<string, BackupDefinitionTO>(
            nameof(FileName),
            null,
            NAMESPACE + "targets", NAMESPACE + "options");

        /// <summary>
        /// The default is an empty array, which the index helpers below rely on when no target was
        /// ever set. Entries may be relative, contain environment variables, or be null padding
        /// left by SetTargetDirectory or TargetDirectoryCount.
        /// </summary>
        public static readonly PropertyDefinition TARGET_DIRECTORIES_PROPERTY =
            PropertyDefinition.Register<string[], BackupDefinitionTO>(NAMESPACE + "targets",
                new string[0],
                NAMESPACE + "target",
                NAMESPACE + "source",
                NAMESPACE + "directory",
                NAMESPACE + "exclude",
                NAMESPACE + "include");

        public static readonly PropertyDefinition DESCRIPTION_PROPERTY = PropertyDefinition.Register<string, BackupDefinitionTO>(
            NAMESPACE + "description",
            null);

        /// <summary>
        /// The mode falls back to Hardlink when none is set or read.
        /// </summary>
        public static readonly PropertyDefinition BACKUP_MODE_PROPERTY = PropertyDefinition.Register<BackupMode, BackupDefinitionTO>(
            NAMESPACE + "mode",
            BackupMode.Hardlink);

        /// <summary>
        /// These defaults are lambdas that build a new object on each call, unlike the single empty
        /// array given as the targets default.
        /// </summary>
        public static readonly PropertyDefinition SOURCE_DIRECTORIES_PROPERTY =
            PropertyDefinition.Register<ObservableCollection<SourceDirectoryTO>, BackupDefinitionTO>(NAMESPACE + "sourceDirectories",
                () => new ObservableCollection<SourceDirectoryTO>());

        public static readonly PropertyDefinition BACKUP_OPTIONS_PROPERTY = PropertyDefinition.Register<BackupOptionsTO, BackupDefinitionTO>(
            NAMESPACE + "backupOptions",
            () => new BackupOptionsTO());

        public static readonly PropertyDefinition CLEAN_UP_RULES_PROPERTY = PropertyDefinition.Register<CleanUpRulesTO, BackupDefinitionTO>(
            NAMESPACE + "cleanUpRules",
            () => new CleanUpRulesTO());

        public static readonly PropertyDefinition NOTIFICATIONS_PROPERTY = PropertyDefinition.Register<NotificationsTO, BackupDefinitionTO>(
            NAMESPACE + "notifications",
            () => new NotificationsTO());

        public static readonly PropertyDefinition SCHEDULING_PROPERTY = PropertyDefinition.Register<SchedulingTO, BackupDefinitionTO>(
            NAMESPACE + "scheduling",
            () => new SchedulingTO());

        #endregion

        #region Methods

        /// <summary>
        /// Expands environment variables in the stored target strings and in each source directory,
        /// so the stored values afterwards hold the expanded text. Writing the definition after
        /// this loses the variables. The edited array is passed back through the setter so
        /// SetPropertyValue receives the change.
        /// </summary>
        public void ReplaceEnvironmentVariables()
        {
            var tf = TargetDirectories;
            foreach (var x in Enumerable.Range(0, tf.Length))
            {
                tf[x] = tf[x].ReplaceEnvironmentVariables();
            }

            TargetDirectories = tf;

            foreach (var source in SourceDirectories)
            {
                source.ReplaceEnvironmentVariables();
            }
        }

        #endregion

        #region Accessors

        [XmlIgnore]
        [DataMember]
        public string FileName
        {
            get => GetPropertyValue<string>(FILE_NAME_PROPERTY);
            set => SetPropertyValue(FILE_NAME_PROPERTY, value);
        }

        [XmlArray(ElementName = "targets")]
        [XmlArrayItem(ElementName = "target", Type = typeof(string))]
        [DataMember]
        public string[] TargetDirectories
        {
            get => GetPropertyValue<string[]>(TARGET_DIRECTORIES_PROPERTY);
            set => SetPropertyValue(TARGET_DIRECTORIES_PROPERTY, value);
        }

        [XmlIgnore]
        public string[] TargetDirectoriesAbsolute
        {
            get
            {
                // Cloned so that resolving does not overwrite the stored, possibly relative,
                // entries.
                var dirs = (string[]) TargetDirectories.Clone();
                for (var i = 0; i < dirs.Length; i++)
                {
                    dirs[i] = dirs[i].ReplaceEnvironmentVariables();
                    dirs[i] = DriveUtilities.ReplaceDriveLabel(dirs[i]);
                }

                // Without a FileName there is no base folder, so relative entries are returned
                // still relative.
                if (FileName != null)
                {
                    var parentDir = PathUtilities.GetParentPath(FileName);
                    for (var i = 0; i < dirs.Length; i++)
                    {
                        // Example: with FileName C:\Defs\job.hbd, the target Data becomes the
                        // normalized combination of C:\Defs and Data. Null padding entries are
                        // skipped.
                        if (dirs[i] != null && !PathUtilities.IsAbsolute(dirs[i]))
                        {
                            dirs[i] = PathUtilities.NormalizePath(PathUtilities.CombinePaths(parentDir, dirs[i]));
                        }
                    }
                }

                return dirs;
            }
        }

        [XmlIgnore]
        public string TargetDirectory
        {
            get => GetTargetDirectory(0);
            set => SetTargetDirectory(0, value);
        }

        [XmlIgnore]
        public string TargetDirectoryAbsolute => GetTargetDirectoryAbsolute(0);

        /// <summary>
        /// Null or empty counts as absolute. Otherwise a target counts as absolute only if
        /// resolving leaves it unchanged, so a path that environment-variable expansion or
        /// ReplaceDriveLabel alters also reports false, not only a relative one.
        /// </summary>
        [XmlIgnore]
        public bool IsTargetDirectoryAbsolute
        {
            get
            {
                var targetDir = GetTargetDirectory(0);
                return string.IsNullOrEmpty(targetDir) ||
                       string.Equals(targetDir, GetTargetDirectoryAbsolute(0), StringComparison.Ordinal);
            }
            set
            {
                // No-op for an empty target or when the target is already in the requested form.
                // True stores the resolved path; false converts the resolved path back relative to
                // the definition file.
                if (string.IsNullOrEmpty(GetTargetDirectory(0)) || IsTargetDirectoryAbsolute == value)
                {
                    return;
                }

                if (value)
                {
                    TargetDirectory = TargetDirectoryAbsolute;
                }
                else
                {
                    TargetDirectory = MakeDirRelative(TargetDirectoryAbsolute);
                }
            }
        }

        /// <summary>
        /// Converts a path to one relative to the folder holding FileName. An empty result from
        /// GetRelativePath means the path is that folder itself, which is stored as ".".
        /// </summary>
        private string MakeDirRelative(string path)
        {
            var fileName = FileName;
            var result = path;
            if (!string.IsNullOrEmpty(fileName))
            {
                fileName = PathUtilities.GetParentPath(fileName);
                result = PathUtilities.GetRelativePath(fileName, path);
                if (string.IsNullOrEmpty(result))
                {
                    result = ".";
                }
            }

            // When no relative form was produced (no FileName, or GetRelativePath gave the path
            // back), the drive letter is passed through DriveUtilities.ReplaceDriveLetter instead.
            if (result.Equals(path))
            {
                result = DriveUtilities.ReplaceDriveLetter(result);
            }

            return result;
        }

        [XmlIgnore]
        public string TargetDirectory2
        {
            get => GetTargetDirectory(1);
            set => SetTargetDirectory(1, value);
        }

        [XmlIgnore]
        public string TargetDirectory2Absolute => GetTargetDirectoryAbsolute(1);

        /// <summary>
        /// Follows the same rules as IsTargetDirectoryAbsolute, applied to the second target slot.
        /// </summary>
        [XmlIgnore]
        public bool IsTargetDirectory2Absolute
        {
            get
            {
                var targetDir = GetTargetDirectory(1);
                return string.IsNullOrEmpty(targetDir) ||
                       string.Equals(targetDir, GetTargetDirectoryAbsolute(1), StringComparison.Ordinal);
            }
            set
            {
                if (string.IsNullOrEmpty(GetTargetDirectory(1)) || IsTargetDirectory2Absolute == value)
                {
                    return;
                }

                if (value)
                {
                    TargetDirectory2 = TargetDirectory2Absolute;
                }
                else
                {
                    TargetDirectory2 = MakeDirRelative(TargetDirectory2Absolute);
                }
            }
        }

        /// <summary>
        /// Resizing keeps the leading entries: [A,B,C] set to 2 gives [A,B], and set to 4 gives
        /// [A,B,C,null]. Setting the current length does nothing.
        /// </summary>
        [XmlIgnore]
        public int TargetDirectoryCount
        {
            get => TargetDirectories.Length;
            set
            {
                var td = TargetDirectories;
                if (td.Length != value)
                {
                    var ntd = new string[value];
                    System.Array.Copy(td, 0, ntd, 0, System.Math.Min(td.Length, ntd.Length));
                    TargetDirectories = ntd;
                }
            }
        }

        /// <summary>
        /// The index is checked by ArgumentChecker against 0 and 10. An index past the end of the
        /// array returns null instead of throwing.
        /// </summary>
        public string GetTargetDirectory(int index)
        {
            ArgumentChecker.CheckRange(index, 0, 10, nameof(index));
            var target = TargetDirectories;
            return target.Length > index ? target[index] : null;
        }

        /// <summary>
        /// Reads from the resolved array, so each call rebuilds all resolved targets before picking
        /// one.
        /// </summary>
        public string GetTargetDirectoryAbsolute(int index)
        {
            ArgumentChecker.CheckRange(index, 0, 10, nameof(index));
            var target = TargetDirectoriesAbsolute;
            return target.Length > index ? target[index] : null;
        }

        /// <summary>
        /// An existing slot is replaced only when the text differs ordinally, which avoids a
        /// needless property update. Past the end, the array grows with null padding: length 1 with
        /// index 2 gives [old, null, dir]. A null directory past the end leaves the array
        /// unchanged.
        /// </summary>
        public void SetTargetDirectory(int index, string directory)
        {
            ArgumentChecker.CheckRange(index, 0, 10, nameof(index));
            var td = TargetDirectories;
            if (td.Length > index)
            {
                if (!string.Equals(td[index], directory, StringComparison.Ordinal))
                {
                    td[index] = directory;
                    TargetDirectories = td;
                }
            }
            else if (directory != null)
            {
                var ntd = new string[index + 1];
                System.Array.Copy(td, 0, ntd, 0, td.Length);
                ntd[index] = directory;
                TargetDirectories = ntd;
            }
        }

        [XmlElement("description")]
        [DataMember]
        public string Description
        {
            get => GetPropertyValue<string>(DESCRIPTION_PROPERTY);
            set => SetPropertyValue(DESCRIPTION_PROPERTY, value);
        }

        [XmlElement("mode")]
        [DataMember]
        public BackupMode BackupMode
        {
            get => GetPropertyValue<BackupMode>(BACKUP_MODE_PROPERTY);
            set => SetPropertyValue(BACKUP_MODE_PROPERTY, value);
        }

        /// <summary>
        /// True only in Mirror mode with zero or one source directory.
        /// </summary>
        [XmlIgnore]
        public bool AllowSingleRootDirectory => BackupMode == BackupMode.Mirror && SourceDirectories.Count <= 1;

        /// <summary>
        /// Read-only and excluded from the XML; serialization goes through
        /// SourceDirectoriesAsArray.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<SourceDirectoryTO> SourceDirectories =>
            GetPropertyValue<ObservableCollection<SourceDirectoryTO>>(SOURCE_DIRECTORIES_PROPERTY);

        [XmlElement("options")]
        [DataMember]
        public BackupOptionsTO BackupOptions
        {
            get => GetPropertyValue<BackupOptionsTO>(BACKUP_OPTIONS_PROPERTY);
            set => SetPropertyValue(BACKUP_OPTIONS_PROPERTY, value);
        }

        [XmlElement("cleanup")]
        [DataMember]
        public CleanUpRulesTO CleanUpRules
        {
            get => GetPropertyValue<CleanUpRulesTO>(CLEAN_UP_RULES_PROPERTY);
            set => SetPropertyValue(CLEAN_UP_RULES_PROPERTY, value);
        }

        [XmlElement("notification")]
        [DataMember]
        public NotificationsTO Notifications
        {
            get => GetPropertyValue<NotificationsTO>(NOTIFICATIONS_PROPERTY);
            set => SetPropertyValue(NOTIFICATIONS_PROPERTY, value);
        }

        [XmlElement("scheduling")]
        [DataMember]
        public SchedulingTO Scheduling
        {
            get => GetPropertyValue<SchedulingTO>(SCHEDULING_PROPERTY);
            set => SetPropertyValue(SCHEDULING_PROPERTY, value);
        }

        // needed for (de)serialization
        [DataMember]
        [XmlArray(ElementName = "source")]
        [XmlArrayItem(ElementName = "directory", Type = typeof(SourceDirectoryTO))]
        public SourceDirectoryTO[] SourceDirectoriesAsArray
        {
            // The getter returns a snapshot array, so changing that array does not change the
            // collection.
            get => SourceDirectories.ToArray();
            set
            {
                // Fills the collection returned by SourceDirectories rather than assigning a new
                // one. A null value leaves it empty.
                SourceDirectories.Clear();
                if (value != null)
                {
                    var directories = SourceDirectories;
                    foreach (var source in value)
                    {
                        directories.Add(source);
                    }
                }
            }
        }

        #endregion

        #region Persistence

        /// <summary>
        /// Saves to the current FileName; ArgumentChecker rejects the call when no FileName has
        /// been set.
        /// </summary>
        public void Write(FileSystem fileSystem = null)
        {
            Write(FileName, fileSystem);
        }

        public void Write(string filename, FileSystem fileSystem = null)
        {
            ArgumentChecker.CheckNotEmpty(filename, nameof(filename));
            if (fileSystem == null)
            {
                fileSystem = FileSystem.Instance;
            }

            // A missing parent folder is created. A file at that path, or a failed creation, is
            // reported as ArgumentException, and the latter drops the original exception.
            var directoryName = PathUtilities.GetParentPath(filename);
            if (!fileSystem.DirectoryExists(directoryName))
            {
                if (fileSystem.FileExists(directoryName))
                {
                    throw new System.ArgumentException(string.Format("Directory name '{0}' is an existing filename.",
                        directoryName));
                }

                try
                {
                    fileSystem.CreateDirectory(directoryName);
                }
                catch
                {
                    throw new System.ArgumentException(
                        string.Format("Cannot create directory '{0}'. Permission denied or invalid drive.",
                            directoryName));
                }
            }

            // FileMode.Create truncates an existing definition, and FileShare.None keeps other
            // openers out while writing. Encoding.UTF8 makes StreamWriter emit a byte order mark.
            var writer = new System.IO.StreamWriter(fileSystem.Open(filename,
                System.IO.FileMode.Create,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None), Encoding.UTF8);
            try
            {
                var serializer = new XmlSerializer(typeof(BackupDefinitionTO));
                serializer.Serialize(writer, this);
                writer.Close();
                // FileName changes only after serialization succeeds, so a failed write keeps the
                // old path and with it the old base for relative targets.
                FileName = filename;
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Returns null when the file does not exist. On success it sets FileName to the given
        /// path, which resolving relative targets depends on.
        /// </summary>
        public static BackupDefinitionTO Read(string filename, FileSystem fileSystem = null)
        {
            ArgumentChecker.CheckNotEmpty(filename, nameof(filename));
            if (fileSystem == null)
            {
                fileSystem = FileSystem.Instance;
            }

            if (!fileSystem.FileExists(filename))
            {
                return null;
            }

            try
            {
                var reader = new System.IO.StreamReader(fileSystem.Open(filename,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.Read));
                try
                {
                    var serializer = new XmlSerializer(typeof(BackupDefinitionTO));
                    // Maps an unrecognized boolean "time" attribute on a scheduling element to
                    // SchedulingMode. A value bool.Parse rejects is ignored, leaving the mode as
                    // deserialized.
                    serializer.UnknownAttribute += (e, x) =>
                    {
                        try
                        {
                            var attr = x.Attr.Name;
                            if (attr == "time" && x.ObjectBeingDeserialized is SchedulingTO)
                            {
                                ((SchedulingTO) x.ObjectBeingDeserialized).SchedulingMode = bool.Parse(x.Attr.Value)
                                    ? SchedulingMode.TimeSchedule // "Simple"
                                    : SchedulingMode.None; // "Custom", as the former "Active" attribute mapped false
                            }
                        }
                        catch
                        {
                        }
                    };
                    var backupDefinition = (BackupDefinitionTO) serializer.Deserialize(reader);
                    reader.Close();
                    backupDefinition.FileName = filename;
                    return backupDefinition;
                }
                finally
                {
                    reader.Dispose();
                }
            }
            catch (System.Exception)
            {
                // Any failure, including opening the file, hands the file to the compatibility
                // deserializer, and its result is returned as is.
                return BACKUPDEFINITION_COMPATIBILITY_DESERIALIZER.Read(filename, fileSystem);
            }
        }

        public static readonly CompatibilityDeserializer<BackupDefinitionTO> BACKUPDEFINITION_COMPATIBILITY_DESERIALIZER =
            new CompatibilityDeserializer<BackupDefinitionTO>();

        /// <summary>
        /// Returns definitions from files with the hbd extension in path and up to five levels
        /// below. The order is not fixed when allowParallel is true, and a missing path yields an
        /// empty array.
        /// </summary>
        public static BackupDefinitionTO[] FindAllBackupDefinitions(
            string path,
            FileSystem fileSystem = null,
            bool allowParallel = true)
        {
            ArgumentChecker.CheckNotNull(path, nameof(path));
            if (fileSystem == null)
            {
                fileSystem = FileSystem.Instance;
            }

            var result = new System.Collections.Generic.List<BackupDefinitionTO>();
            CollectBackupDefinitionsRec(path, result, fileSystem, allowParallel, 0);
            return result.ToArray();
        }

        /// <summary>
        /// Exceptions are swallowed per directory. An unreadable folder adds nothing, and an error
        /// partway through its files skips the rest of that folder and its subfolders.
        /// </summary>
        private static void CollectBackupDefinitionsRec(string directory,
            System.Collections.Generic.IList<BackupDefinitionTO> backupDefinitions,
            FileSystem fileSystem,
            bool allowParallel,
            int recursionDepth)
        {
            try
            {
                if (!fileSystem.DirectoryExists(directory))
                {
                    return;
                }

                if (recursionDepth > MAX_BACKUPDEFINITION_RECURSION_DEPTH)
                {
                    return;
                }

                var backupDefinitionFiles = fileSystem.ListEntries(directory, false, true, false)
                    .Where(e => PathUtilities.GetFileExtension(e).Equals(DEFAULT_FILENAME_EXTENSION, StringComparison.OrdinalIgnoreCase));
                foreach (var file in backupDefinitionFiles)
                {
                    var backupDefinition = Read(file, fileSystem);
                    if ((object) backupDefinition != null)
                    {
                        // The lock is needed because parallel branches add to the same list.
                        lock (backupDefinitions)
                        {
                            backupDefinitions.Add(backupDefinition);
                        }
                    }
                }

                // Recursion stops here at the maximum depth, so the earlier depth check only
                // matters for a call that starts deeper.
                if (recursionDepth < MAX_BACKUPDEFINITION_RECURSION_DEPTH)
                {
                    var dirs = fileSystem.ListDirectories(directory, true);
                    if (allowParallel)
                    {
                        // Each branch catches its own exceptions, so one failing subtree does not
                        // stop the others.
                        Parallel.ForEach(dirs,
                            e => CollectBackupDefinitionsRec(e,
                                backupDefinitions,
                                fileSystem,
                                true,
                                recursionDepth + 1));
                    }
                    else
                    {
                        foreach (var dir in dirs)
                        {
                            CollectBackupDefinitionsRec(dir,
                                backupDefinitions,
                                fileSystem,
                                false,
                                recursionDepth + 1);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Conversion

        /// <summary>
        /// Unlike Read, this leaves FileName unset, so relative targets of the result cannot be
        /// resolved until one is assigned. Any parse error returns null, with no compatibility
        /// fallback.
        /// </summary>
        public static BackupDefinitionTO Parse(string xmlString)
        {
            ArgumentChecker.CheckNotEmpty(xmlString, nameof(xmlString));
            try
            {
                var reader = new System.IO.StringReader(xmlString);
                try
                {
                    var serializer = new XmlSerializer(typeof(BackupDefinitionTO));
                    var backupDefinition = (BackupDefinitionTO) serializer.Deserialize(reader);
                    reader.Close();
                    return backupDefinition;
                }
                finally
                {
                    reader.Dispose();
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        #endregion

        #region IEquatable<BackupDefinitionTO> Members

        /// <summary>
        /// Delegates to the equality defined by AbstractDeepTO.
        /// </summary>
        public bool Equals(BackupDefinitionTO other)
        {
            return base.Equals(other);
        }

        #endregion

        #region String Convertion

        /// <summary>
        /// Produces the full XML. Because StringWriter reports UTF-16, the declaration names utf-16
        /// even though Write saves files as UTF-8.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            var writer = new System.IO.StringWriter(sb);
            try
            {
                var serializer = new XmlSerializer(typeof(BackupDefinitionTO));
                serializer.Serialize(writer, this);
                writer.Close();
            }
            finally
            {
                writer.Dispose();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Example: sources pA/A, pB/B, pC/C, targets T1 and T2, and Mirror mode give "(&lt;pA&gt;
        /// A, &lt;pB&gt; B and &lt;pC&gt; C) -&gt; &lt;T1&gt; and &lt;T2&gt; : Mirror". Targets are
        /// shown as stored, not resolved.
        /// </summary>
        public string ToShortString()
        {
            var sb = new StringBuilder("(");

            var sourceDirs = SourceDirectoriesAsArray;
            for (int i = 0; i < sourceDirs.Length; ++i)
            {
                sb.Append(string.Format("<{0}> {1}", sourceDirs[i].Path, sourceDirs[i].Name));
                if (i < sourceDirs.Length - 2)
                {
                    sb.Append(", ");
                }
                else if (i < sourceDirs.Length - 1)
                {
                    sb.Append(" and ");
                }
            }

            sb.Append(") -> ");

            for (int i = 0; i < TargetDirectories.Length; ++i)
            {
                if (i > 0)
                {
                    sb.Append(" and ");
                }

                sb.Append(string.Format("<{0}>", TargetDirectories[i]));
            }

            sb.Append(" : ");

            switch (BackupMode)
            {
                case BackupMode.Hardlink:
                    sb.Append("HardLink");
                    break;
                case BackupMode.LinkScript:
                    sb.Append("LinkScript");
                    break;
                case BackupMode.Move:
                    sb.Append("Move");
                    break;
                case BackupMode.Mirror:
                    sb.Append("Mirror");
                    break;
                case BackupMode.DataStore:
                    sb.Append("DataStore");
                    break;
                // A BackupMode value outside the five listed throws instead of printing.
                default:
                    throw new System.ArgumentOutOfRangeException();
            }

            return sb.ToString();
        }

        #endregion
    }
}
