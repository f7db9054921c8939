/*
 * Holds one backup definition (target directories, source directories, mode, options, clean-up
 * rules, notifications and scheduling) and saves it to and loads it from XML definition files.
 * Every stored value goes through GetPropertyValue and SetPropertyValue with the statically
 * registered property definitions, while the absolute-target properties and the TargetDirectory
 * helpers are computed from the stored target array on each call. Relative targets resolve against
 * the folder of FileName, which is not part of the XML and is set by Write and Read after they
 * succeed. FindAllBackupDefinitions walks a directory tree, optionally in parallel, and adds every
 * readable definition file to one shared, locked list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.IO;
using System.Collections.ObjectModel;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Win32;
using GardeNo.Transfer;
using System.Runtime.Serialization;

namespace GardeNo.HardlinkBackup.Engine.TO
{
   /// <summary>
   /// The XmlRoot name and namespace set the root element that Write and ToString emit and that
   /// Read and Parse expect.
   /// </summary>
   [Serializable]
   [XmlRoot(ElementName = "backup", Namespace = "http://www.hardlinkbackup.com/backupdefinition/V2.0")]
   [DataContract]
   public class BackupDefinitionTO : AbstractDeepTO, IEquatable<BackupDefinitionTO>
   {
      /// <summary>
      /// Compared case-insensitively with each listed file's extension in
      /// CollectBackupDefinitionsRec to choose which files are read.
      /// </summary>
      public const string DEFAULT_FILENAME_EXTENSION = "hbd";

      /// <summary>
      /// The start directory is depth 0; files are read at depths 0 through 5, but subdirectories
      /// are listed only while the depth is below 5, so six levels are searched in all.
      /// </summary>
      public const int MAX_BACKUPDEFINITION_RECURSION_DEPTH = 5;

      /// <summary>
      /// XmlSerializer needs this public parameterless constructor to create instances in Read and
      /// Parse.
      /// </summary>
      public BackupDefinitionTO()
      {
      }

      /// <summary>
      /// TargetDirectoriesAbsolute is registered alongside this property because its value depends
      /// on FileName.
      /// </summary>
      public static readonly PropertyDefinition FILE_NAME_PROPERTY = PropertyDefinition.Register<string, BackupDefinitionTO>(EngineI18N.FILE_NAME, null, nameof(TargetDirectoriesAbsolute));

      /// <summary>
      /// The default is an empty array, so TargetDirectories is non-empty only after a setter
      /// stores one. The extra names include the derived target properties that read this array.
      /// </summary>
      public static readonly PropertyDefinition TARGET_DIRECTORIES_PROPERTY = PropertyDefinition.Register<string[], BackupDefinitionTO>(nameof(TargetDirectoriesAbsolute), new string[0],
            nameof(IsTargetDirectory2Absolute), "TargetDirectorySets", nameof(TargetDirectoryCount), nameof(TargetDirectory), nameof(TargetDirectory2));

      public static readonly PropertyDefinition DESCRIPTION_PROPERTY = PropertyDefinition.Register<string, BackupDefinitionTO>(EngineI18N.DESCRIPTION, null);

      public static readonly PropertyDefinition BACKUP_MODE_PROPERTY = PropertyDefinition.Register<BackupMode, BackupDefinitionTO>(nameof(BackupMode), BackupMode.Hardlink);

      /// <summary>
      /// The default is a factory lambda rather than a ready object; SourceDirectoriesAsArray's
      /// setter clears and refills this collection in place.
      /// </summary>
      public static readonly PropertyDefinition SOURCE_DIRECTORIES_PROPERTY = PropertyDefinition.Register<ObservableCollection<SourceDirectoryTO>, BackupDefinitionTO>(nameof(SourceDirectories), () => new ObservableCollection<SourceDirectoryTO>());

      public static readonly PropertyDefinition BACKUP_OPTIONS_PROPERTY = PropertyDefinition.Register< BackupOptionsTO, BackupDefinitionTO>(EngineI18N.OPTIONS, () => new BackupOptionsTO());
      public static readonly PropertyDefinition CLEAN_UP_RULES_PROPERTY = PropertyDefinition.Register<CleanUpRulesTO, BackupDefinitionTO>(EngineI18N.CLEANUP_RULES, () => new CleanUpRulesTO());

      public static readonly PropertyDefinition NOTIFICATIONS_PROPERTY = PropertyDefinition.Register<NotificationsTO, BackupDefinitionTO>("Notifications", () => new NotificationsTO());
      public static readonly PropertyDefinition SCHEDULING_PROPERTY = PropertyDefinition.Register<SchedulingTO, BackupDefinitionTO>("Scheduling", () => new SchedulingTO());

      /// <summary>
      /// Read falls back to this when normal XML deserialization throws.
      /// </summary>
      public static readonly CompatibilityDeserializer<BackupDefinitionTO> BACKUPDEFINITION_COMPATIBILITY_DESERIALIZER = new CompatibilityDeserializer<BackupDefinitionTO>();

// replace all possible environment variables
      public void ReplaceEnvironmentVariables()
      {
         // replace first the target paths
         var validTargets = TargetDirectories;
         // Elements are edited in the array the getter returned, then written back below.
         for (var c = 0; c < validTargets.Length; c++)
         {
            validTargets[c] = validTargets[c].ReplaceEnvironmentVariables();
         }
         // Passing the array back through the setter stores the change via SetPropertyValue.
         TargetDirectories = validTargets;

// then the sources
         foreach (var s in SourceDirectories)
         {
            // Each source expands its own paths.
            s.ReplaceEnvironmentVariables();
         }
      }

      #region file name properties

      /// <summary>
      /// Not written to XML; Write and Read set it, and it is the base for resolving relative
      /// targets.
      /// </summary>
      [DataMember]
      [XmlIgnore]
      public string FileName
      {
         get => GetPropertyValue<string>(FILE_NAME_PROPERTY);
         set => SetPropertyValue(FILE_NAME_PROPERTY, value);
      }

      #endregion file name properties

      #region targets properties

/// <summary>
/// Gets or sets the backup target directory to use. 
/// Note that it can be relative within the share. See IsTargetDirectoryAbsolute to check if the path is relative.
/// Use TargetDirectoriesAbsolute to get the absolute path.
/// </summary>
/// <value>
/// The target directory.
/// </value>
	   [XmlArray("targets")]
      [XmlArrayItem(ElementName = "target", Type = typeof(string))]
      [DataMember]
      public string[] TargetDirectories
      {
         // Values may be relative, or may contain environment variables or drive labels; they are
         // stored and serialized exactly as given.
         get => GetPropertyValue<string[]>(TARGET_DIRECTORIES_PROPERTY);
         set => SetPropertyValue(TARGET_DIRECTORIES_PROPERTY, value);
      }

      [XmlIgnore]
      public string[] TargetDirectoriesAbsolute
      {
         get
         {
            // The clone keeps the edits below from touching the stored array.
            var targetDirectories = (string[]) TargetDirectories.Clone();
            for (var i = 0; i < targetDirectories.Length; i++)
            {
               // make paths absolute if required
               targetDirectories[i] = targetDirectories[i].ReplaceEnvironmentVariables();
               // Drive labels are replaced only after environment variables are expanded, so a
               // variable that expands to a labelled path is handled too.
               targetDirectories[i] = DriveUtilities.ReplaceDriveLabel(targetDirectories[i]);
            }

            // Without a FileName, relative entries stay relative in the result.
            if (FileName != null)
            {
               // Example: if the parent path of FileName is D:\defs, the target backup\daily is
               // combined and normalized to D:\defs\backup\daily.
               var basePath = PathUtilities.GetParentPath(FileName, false);
               for (var i = 0; i < targetDirectories.Length; i++)
               {
                  // Null entries, such as the padding left by TargetDirectoryCount or
                  // SetTargetDirectory, are passed through untouched.
                  if (targetDirectories[i] != null && !PathUtilities.IsAbsolute(targetDirectories[i]))
                  {
                     targetDirectories[i] = PathUtilities.NormalizePath(PathUtilities.CombinePaths(basePath, targetDirectories[i]));
                  }
               }
            }

            return targetDirectories;
         }
      }

      /// <summary>
      /// Gets or sets the first backup target directory.
/// Note that it can be relative within the share. See IsTargetDirectoryAbsolute to check if the path is relative.
/// Use TargetDirectoriesAbsolute to get the absolute path.
      /// </summary>
      [XmlIgnore]
      public string TargetDirectory
      {
         // Reads and writes slot 0 of TargetDirectories.
         get => GetTargetDirectory(0);
         set => SetTargetDirectory(0, value);
      }

      /// <summary>
      /// Gets the first target directory absolute.
      /// </summary>
      /// <value>
      /// The target directory absolut
      /// </value>
      [XmlIgnore]
      public string TargetDirectoryAbsolute
      {
         get => GetTargetDirectoryAbsolute(0);
      }

      [XmlIgnore]
      public bool IsTargetDirectoryAbsolute
      {
         get
         {
            var targetDirectory = GetTargetDirectory(0);
            // An empty target counts as absolute. The ordinal comparison also treats a rooted path
            // as not absolute when expansion or drive-label replacement changes its text.
            return (string.IsNullOrEmpty(targetDirectory) || string.Equals(targetDirectory, GetTargetDirectoryAbsolute(0), StringComparison.Ordinal));
         }
         set
         {
            // Does nothing when there is no target or it already has the requested form.
            if (string.IsNullOrEmpty(GetTargetDirectory(0)) || IsTargetDirectoryAbsolute == value)
            {
               return;
            }

            if (value)
            {
               // Stores the resolved form, so any environment variables or drive labels in the old
               // value are replaced by their expanded text.
               TargetDirectory = TargetDirectoryAbsolute;
            }
            else // make Relative
            {
               // Relativizes the resolved path, not the stored text, against the definition file's
               // folder.
               TargetDirectory = MakeDirRelative(TargetDirectoryAbsolute);
            }
         }
      }

      /// <summary>
      /// Returns path unchanged when FileName is empty. Otherwise it returns the path relative to
      /// FileName's parent folder.
      /// </summary>
      private string MakeDirRelative(string path)
      {
         var basePath = FileName;
         var result = path;
         if (!string.IsNullOrEmpty(basePath))
         {
            basePath = PathUtilities.GetParentPath(basePath, false);
            result = PathUtilities.GetRelativePath(basePath, path, null, "true");
            if (string.IsNullOrEmpty(result))
            {
               // A null result becomes empty so the Equals call below cannot throw.
               result = "";
            }
         }


         // Extra check, for paths that are not on the same drive as the backup, this and ongoing calls to ReplaceEnvironmentVariables
         // will erase the drive letter. Here we address this.
         if (result.Equals(path))
         {
            result = DriveUtilities.ReplaceDriveLetter(result);
         }
         return result;
      }

      /// <summary>
      /// Gets or sets the second backup target directory.
/// Note that it can be relative within the share. See IsTargetDirectory2Absolute to check if the path is relative.
/// Use TargetDirectoriesAbsolute to get the absolute path.
      /// </summary>
      [XmlIgnore]
      public string TargetDirectory2
      {
         // Reads and writes slot 1 of TargetDirectories.
         get => GetTargetDirectory(1);
         set => SetTargetDirectory(1, value);
      }

      /// <summary>
      /// Gets the second target directory absolut.
      /// </summary>
      /// <value>
      /// The target directory absolut
      /// </value>
      [XmlIgnore]
      public string TargetDirectory2Absolute
      {
         get => GetTargetDirectoryAbsolute(1);
      }

      [XmlIgnore]
      public bool IsTargetDirectory2Absolute
      {
         get
         {
            var targetDirectory = GetTargetDirectory(1);
            // Same rule as IsTargetDirectoryAbsolute, applied to slot 1.
            return (string.IsNullOrEmpty(targetDirectory) || string.Equals(targetDirectory, GetTargetDirectoryAbsolute(1), StringComparison.Ordinal));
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
            else // make Relative
            {
               // Relativizes the resolved slot-1 path against the definition file's folder.
               TargetDirectory2 = MakeDirRelative(TargetDirectory2Absolute);
            }
         }
      }

      [XmlIgnore]
      public int TargetDirectoryCount
      {
         // Counts null slots too.
         get => TargetDirectories.Length;
         set
         {
            var oldTargetDirs = TargetDirectories;
            if (oldTargetDirs.Length != value)
            {
               // Growing pads with nulls and shrinking drops the last entries. For example,
               // ["A","B","C"] set to 2 gives ["A","B"], and set to 4 gives ["A","B","C",null]. A
               // negative value makes the array allocation throw.
               var newTargetDirs = new string[value];
               Array.Copy(oldTargetDirs, 0, newTargetDirs, 0, Math.Min(oldTargetDirs.Length, newTargetDirs.Length));
               TargetDirectories = newTargetDirs;
            }
         }
      }



      /// <summary>
      /// An index past the current length returns null instead of throwing.
      /// </summary>
      public string GetTargetDirectory(int index)
      {
         ArgumentChecker.CheckRange(index, 0, 10, "index");
         var dirs = TargetDirectories;
         return dirs.Length > index ? dirs[index] : null;
      }

      public string GetTargetDirectoryAbsolute(int index)
      {
         ArgumentChecker.CheckRange(index, 0, 10, "index");
         // The whole absolute array is recomputed, including drive-label lookups, on each call.
         var dirs = TargetDirectoriesAbsolute;
         return dirs.Length > index ? dirs[index] : null;
      }

      public void SetTargetDirectory(int index, string directory)
      {
         // Stores only when the value changes by ordinal comparison. An index past the end grows
         // the array: ["A"] with index 2 and "C" becomes ["A",null,"C"]. A null value past the end
         // is ignored.
         ArgumentChecker.CheckRange(index, 0, 10, "index");
         var dirs = TargetDirectories;
         if (dirs.Length > index)
         {
            if (!string.Equals(dirs[index], directory, StringComparison.Ordinal))
            {
               dirs[index] = directory;
               // Reassigning through the setter stores the edit through SetPropertyValue.
               TargetDirectories = dirs;
            }
         }
         else if (directory != null)
         {
            // The new array is index + 1 long, so the gap between the old end and index holds
            // nulls.
            var newDirs = new string[index + 1];
            Array.Copy(dirs, 0, newDirs, 0, dirs.Length);
            newDirs[index] = directory;
            TargetDirectories = newDirs;
         }
      }

      #endregion

      #region important properties

      /// <summary>
      /// Gets or sets the description.
      /// </summary>
      /// <value>
      /// The description.
      /// </value>
      [XmlElement("description")]
      [DataMember]
      public string Description
      {
         get => GetPropertyValue<string>(DESCRIPTION_PROPERTY);
         set => SetPropertyValue(DESCRIPTION_PROPERTY, value);
      }

      /// <summary>
      /// Gets or sets the backup mode.
      /// </summary>
      /// <value>
      /// The backup mode.
      /// </value>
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
      [XmlIgnore] public bool AllowSingleRootDirectory => BackupMode == BackupMode.Mirror && SourceDirectories.Count <= 1;


      #endregion

      #region source properties

      #region SourceDirectories

      /// <summary>
      /// Has no setter and is not serialized directly; XML goes through SourceDirectoriesAsArray,
      /// which fills this same collection.
      /// </summary>
      [XmlIgnore]
      public ObservableCollection<SourceDirectoryTO> SourceDirectories => GetPropertyValue<ObservableCollection<SourceDirectoryTO>>(SOURCE_DIRECTORIES_PROPERTY);

      #endregion

      #endregion

      #region backup options properties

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
      #endregion

      #region XML and DataMember helper

      [XmlArray("source")]
      [XmlArrayItem(ElementName = "directory", Type = typeof(SourceDirectoryTO))]
      [DataMember]
      public SourceDirectoryTO[] SourceDirectoriesAsArray
      {
         // XML serializer cannot handle readonly collections directly so we convert it into an array
         get => SourceDirectories.ToArray();
         // Deserialization assigns the whole array here. The collection is cleared first, and a
         // null value leaves it empty.
         set
         {
            SourceDirectories.Clear();
            if (value != null)
            {
               // Items are added to the existing collection so the collection instance stays the
               // same.
               var observableCollection = SourceDirectories;
               foreach (var sourceDirectoryTO in value)
               {
                  observableCollection.Add(sourceDirectoryTO);
               }
            }
         }
      }

      #endregion

      /// <summary>
      /// Uses the current FileName, which Write(string) checks with ArgumentChecker.CheckNotEmpty.
      /// </summary>
      public void Write(FileSystem fileSystem = null)
      {
         Write(FileName, fileSystem);
      }

      public void Write(string filename, FileSystem fileSystem = null)
      {
         ArgumentChecker.CheckNotEmpty(filename, nameof(filename));
         if (fileSystem == null) fileSystem = FileSystem.Instance;
         // The parent folder is created when missing. If it exists as a file, or creation fails,
         // an ArgumentException is thrown and the original exception is not kept.
         var directory = PathUtilities.GetParentPath(filename, false);
         if (!fileSystem.DirectoryExists(directory))
         {
            if (fileSystem.FileExists(directory))
            {
               throw new ArgumentException("the directory " + directory + " is an existing file");
            }

            try
            {
               fileSystem.CreateDirectory(directory);
            }
            catch (Exception)
            {
               throw new ArgumentException("the directory " + directory + " could not be created");
            }
         }

         // FileMode.Create overwrites an existing file. FileShare.None blocks other readers while
         // writing, and Encoding.UTF8 makes StreamWriter write a byte-order mark.
         using (TextWriter writer = new StreamWriter(fileSystem.Open(filename, FileMode.Create, FileAccess.Write, FileShare.None), Encoding.UTF8))
         {
            var xml = new XmlSerializer(typeof(BackupDefinitionTO));
            xml.Serialize(writer, this);
            writer.Close();
            // FileName changes only after serialization succeeds. Relative targets are stored as
            // text, so after writing elsewhere they resolve against the new file's folder.
            FileName = filename;
         }
      }

      /// <summary>
      /// Returns null for a missing file. Any exception during XML reading falls back to the
      /// compatibility deserializer, which receives only the filename and not fileSystem.
      /// </summary>
      public static BackupDefinitionTO Read(string filename, FileSystem fileSystem = null)
      {
         ArgumentChecker.CheckNotEmpty(filename, nameof(filename));
         if (fileSystem == null) fileSystem = FileSystem.Instance;
         if (!fileSystem.FileExists(filename)) return null;
         try
         {
            using (var textReader = new StreamReader(fileSystem.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
               var xml = new XmlSerializer(typeof(BackupDefinitionTO));
               // Maps a legacy Active attribute on a scheduling element: true gives Daily and
               // false gives None. A value bool.Parse rejects is ignored and leaves the mode
               // unchanged.
               xml.UnknownAttribute += (_, e) =>
               {
                  try
                  {
                     if ((e.Attr.Name == "Active") && e.ObjectBeingDeserialized is SchedulingTO schedulingTO)
                     {
                        var isActive = bool.Parse(e.Attr.Value);
                        schedulingTO.SchedulingMode = isActive ? SchedulingMode.Daily : SchedulingMode.None;
                     }
                  }
                  catch { }
               };
               var result = (BackupDefinitionTO)xml.Deserialize(textReader);
               textReader.Close();
               // Set after deserialization because FileName is not in the XML; relative targets
               // need it to resolve.
               result.FileName = filename;
               return result; 
           }
         }
         catch (Exception)
         {
            return BACKUPDEFINITION_COMPATIBILITY_DESERIALIZER.Read(filename);
         }
      }

      /// <summary>
      /// Definitions are returned in no fixed order when allowParallel is true. A missing start
      /// directory gives an empty array.
      /// </summary>
      public static BackupDefinitionTO[] FindAllBackupDefinitions(string path, FileSystem fileSystem = null, bool allowParallel = true)
      {
         ArgumentChecker.CheckNotNull(path, nameof(path));
         if (fileSystem == null) fileSystem = FileSystem.Instance;
         var backupDefinitions = new List<BackupDefinitionTO>();
         CollectBackupDefinitionsRec(path, backupDefinitions, fileSystem, allowParallel, 0);
         return backupDefinitions.ToArray();
      }

      private static void CollectBackupDefinitionsRec(string directory, IList<BackupDefinitionTO> backupDefinitions, FileSystem fileSystem, bool allowParallel, int recursionDepth)
      {
         try
         {
            // Missing directories end that branch without adding anything.
            if (!fileSystem.DirectoryExists(directory)) return;
            if (recursionDepth > MAX_BACKUPDEFINITION_RECURSION_DEPTH) return;

            foreach (var file in fileSystem.ListEntries(directory, false, true, false, null).Where(x => PathUtilities.GetFileExtension(x, false).Equals(DEFAULT_FILENAME_EXTENSION, StringComparison.OrdinalIgnoreCase)))
            {
               var result = Read(file, fileSystem);
               if (result != null)
               {
                  // The lock is needed because parallel branches add to the same list.
                  lock (backupDefinitions)
                  {
                     backupDefinitions.Add(result);
                  }
               }
            }

            // Subdirectories are searched only below the depth limit, each one level deeper.
            if (recursionDepth < MAX_BACKUPDEFINITION_RECURSION_DEPTH)
            {
               var subDirectories = fileSystem.ListDirectories(directory, true);
               if (allowParallel)
               {
                  // Each parallel branch keeps allowParallel as true, so nested levels run in
                  // parallel too.
                  Parallel.ForEach(subDirectories, x => { CollectBackupDefinitionsRec(x, backupDefinitions, fileSystem, true, recursionDepth + 1); });
               }
               else
               {
                  foreach (var subDirectory in subDirectories)
                  {
                     CollectBackupDefinitionsRec(subDirectory, backupDefinitions, fileSystem, false, recursionDepth + 1);
                  }
               }
            }
         }
         catch
         {
            // ignore exception. path maybe corrupt
         }
      }

      /// <summary>
      /// Does not set FileName, so relative targets stay relative. It has no handler for the legacy
      /// Active attribute and returns null on any failure.
      /// </summary>
      public static BackupDefinitionTO Parse(string xmlString)
      {
         ArgumentChecker.CheckNotEmpty(xmlString, nameof(xmlString));
         try
         {
            using (var textReader = new StringReader(xmlString))
            {
               var xml = new XmlSerializer(typeof(BackupDefinitionTO));
               var result = (BackupDefinitionTO)xml.Deserialize(textReader);
               textReader.Close();
               return result;
            }
         }
         catch (Exception)
         {
            return null;
         }
      }

      public bool Equals(BackupDefinitionTO other)
      {
         // Equality is decided by AbstractDeepTO.
         return base.Equals(other);
      }

      /// <summary>
      /// Produces the full XML text. Because it writes to a StringWriter, XmlSerializer declares
      /// the encoding as utf-16 rather than the UTF-8 that Write uses.
      /// </summary>
      public override string ToString()
      {
         var stringBuilder = new StringBuilder();
         using (TextWriter writer = new StringWriter(stringBuilder))
         {
            var xml = new XmlSerializer(typeof(BackupDefinitionTO));
            xml.Serialize(writer, this);
            writer.Close();
         }

         return stringBuilder.ToString();
      }

      public string ToShortString()
      {
         var stringBuilder = new StringBuilder();
         stringBuilder.Append("Backup");
         // Sources are joined so that three entries read a, b and c: entries before the
         // second-to-last get a comma, and the second-to-last gets " and ".
         var sourceVector = SourceDirectoriesAsArray;
         for (var i = 0; i < sourceVector.Length; i++)
         {
            stringBuilder.Append(string.Format(" '{0}/{1}'", sourceVector[i].Path, sourceVector[i].Name));
            if (i < sourceVector.Length - 2)
            {
               stringBuilder.Append(", ");
            }
            else if (i < sourceVector.Length - 1)
            {
               stringBuilder.Append(" and ");
            }
         }

         stringBuilder.Append(" to ");

         // Targets are printed as stored, possibly relative, and every pair is joined with " and
         // ".
         for (var i = 0; i < TargetDirectories.Length; i++)
         {
            if (i > 0) stringBuilder.Append(" and ");
            stringBuilder.Append(string.Format("'{0}'", TargetDirectories[i]));
         }


         stringBuilder.Append(" in ");
         // Names the mode, for example "Backup 'p/n' to 'T' in Mirror".
         switch (BackupMode)
         {
            case BackupMode.Hardlink:
               stringBuilder.Append("Hardlink");
               break;
            case BackupMode.LinkScript:
               stringBuilder.Append("LinkScript");
               break;
            case BackupMode.Move:
               stringBuilder.Append("Move");
               break;
            case BackupMode.Mirror:
               stringBuilder.Append("Mirror");
               break;
            default:
               // Any BackupMode value not listed above throws instead of being printed.
               throw new ArgumentOutOfRangeException();
         }

         return stringBuilder.ToString();
      }
   }
}
