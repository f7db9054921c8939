/*
 * Holds four lists of case-insensitive wildcard patterns that include or exclude directories and
 * files, and applies them through the IFileFilter members while entries are examined. The patterns
 * live as Wildcard collections. The string-array properties are their serialized form, sorted on
 * every read and rebuilt on every write. GetFilteredName sends directories to FilterDirectory and
 * files to FilterFile, and returns null to drop an entry. Both filters place paths and patterns
 * under a VROOT prefix. A non-empty include list requires a match, and any exclude match then
 * rejects the entry. Equality looks only at the sorted pattern arrays.
 */
using GardeNo.HardlinkBackup.Engine.FileInfo;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Transfer;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    /// <summary>
    /// The XML root element is filter. The KnownType entries let the data contract serializer
    /// handle the string arrays and the wildcard collections.
    /// </summary>
    [Serializable, XmlRoot(ElementName = "filter"),
        KnownType(typeof(string[])),
        KnownType(typeof(ObservableCollection<Wildcard>)),
        DataContract]
    public class FileFilterTO : AbstractDeepTO, IFileFilter, IEquatable<FileFilterTO>
    {
        /// <summary>
        /// Prefix placed in front of directory paths and patterns so that both are matched against
        /// a common virtual root.
        /// </summary>
        const string VROOT = "VROOT";

        #region Properties

        /// <summary>
        /// Registered without a default. BaseName takes no part in matching or in Equals.
        /// </summary>
        public static readonly PropertyDefinition BASE_NAME = PropertyDefinition.Register<string, FileFilterTO>("BaseName");
        /// <summary>
        /// Registered with a factory that returns an empty ObservableCollection. The list property
        /// has no setter, so callers change its contents in place, and DirectoryIncludePatterns is
        /// the string view of the same Wildcard objects.
        /// </summary>
        public static readonly PropertyDefinition DIRECTORY_INCLUDE_WILDCARDS_PROPERTY = PropertyDefinition.Register<ObservableCollection<Wildcard>, FileFilterTO>("DirectoryIncludeWildcards", () => new ObservableCollection<Wildcard>());
        [XmlIgnore()]
        public IList<Wildcard> DirectoryIncludeWildcards { get { return GetPropertyValue<ObservableCollection<Wildcard>>(DIRECTORY_INCLUDE_WILDCARDS_PROPERTY); } }
        [DataMember()]
        [XmlArray(ElementName = "directoriesIncluded")]
        [XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
        public string[] DirectoryIncludePatterns
        {
            get
            {
                // Each read builds a new array and sorts it. The result therefore does not depend
                // on insertion order, so Equals and the serialized output see the same sequence
                // however the patterns were added.
                string[] patterns = DirectoryIncludeWildcards.Select(x => x.ToString()).ToArray();
                Array.Sort(patterns);
                return patterns;
            }
            set
            {
                // The existing list is emptied and refilled rather than replaced, so code holding
                // the list keeps the same instance. Every pattern becomes a case-insensitive
                // Wildcard. A null value throws inside the loop after the list has already been
                // cleared.
                DirectoryIncludeWildcards.Clear();
                foreach (string pattern in value)
                {
                    DirectoryIncludeWildcards.Add(new Wildcard(pattern, RegexOptions.IgnoreCase));
                }
                // Notifies listeners under the name PatternsAsText after the rebuild. All four
                // pattern setters raise this same name.
                FirePropertyChanged("PatternsAsText");
            }
        }
        public static readonly PropertyDefinition DIRECTORY_EXCLUDE_WILDCARDS_PROPERTY = PropertyDefinition.Register<ObservableCollection<Wildcard>, FileFilterTO>("DirectoryExcludeWildcards", () => new ObservableCollection<Wildcard>());
        [XmlIgnore()]
        public IList<Wildcard> DirectoryExcludeWildcards { get { return GetPropertyValue<ObservableCollection<Wildcard>>(DIRECTORY_EXCLUDE_WILDCARDS_PROPERTY); } }
        [DataMember()]
        [XmlArray(ElementName = "directoriesExcluded")]
        [XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
        public string[] DirectoryExcludePatterns
        {
            get
            {
                string[] patterns = DirectoryExcludeWildcards.Select(x => x.ToString()).ToArray();
                Array.Sort(patterns);
                return patterns;
            }
            set
            {
                DirectoryExcludeWildcards.Clear();
                foreach (string pattern in value)
                {
                    DirectoryExcludeWildcards.Add(new Wildcard(pattern, RegexOptions.IgnoreCase));
                }
                FirePropertyChanged("PatternsAsText");
            }
        }
        /// <summary>
        /// The file lists have the same structure as the directory lists. FilterFile reads these
        /// Wildcard objects directly, while FilterDirectory re-reads the directory patterns as
        /// strings.
        /// </summary>
        public static readonly PropertyDefinition FILE_INCLUDE_WILDCARDS_PROPERTY = PropertyDefinition.Register<ObservableCollection<Wildcard>, FileFilterTO>("FileIncludeWildcards", () => new ObservableCollection<Wildcard>());
        [XmlIgnore()]
        public IList<Wildcard> FileIncludeWildcards { get { return GetPropertyValue<ObservableCollection<Wildcard>>(FILE_INCLUDE_WILDCARDS_PROPERTY); } }
        [DataMember()]
        [XmlArray(ElementName = "filesIncluded")]
        [XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
        public string[] FileIncludePatterns
        {
            get
            {
                string[] patterns = FileIncludeWildcards.Select(x => x.ToString()).ToArray();
                Array.Sort(patterns);
                return patterns;
            }
            set
            {
                FileIncludeWildcards.Clear();
                foreach (string pattern in value)
                {
                    FileIncludeWildcards.Add(new Wildcard(pattern, RegexOptions.IgnoreCase));
                }
                FirePropertyChanged("PatternsAsText");
            }
        }
        public static readonly PropertyDefinition FILE_EXCLUDE_WILDCARDS_PROPERTY = PropertyDefinition.Register<ObservableCollection<Wildcard>, FileFilterTO>("FileExcludeWildcards", () => new ObservableCollection<Wildcard>());
        [XmlIgnore()]
        public IList<Wildcard> FileExcludeWildcards { get { return GetPropertyValue<ObservableCollection<Wildcard>>(FILE_EXCLUDE_WILDCARDS_PROPERTY); } }
        [DataMember()]
        [XmlArray(ElementName = "filesExcluded")]
        [XmlArrayItem(ElementName = "pattern", Type = typeof(string))]
        public string[] FileExcludePatterns
        {
            get
            {
                string[] patterns = FileExcludeWildcards.Select(x => x.ToString()).ToArray();
                Array.Sort(patterns);
                return patterns;
            }
            set
            {
                FileExcludeWildcards.Clear();
                foreach (string pattern in value)
                {
                    FileExcludeWildcards.Add(new Wildcard(pattern, RegexOptions.IgnoreCase));
                }
                FirePropertyChanged("PatternsAsText");
            }
        }
        /// <summary>
        /// Written by the data contract serializer but skipped by XmlSerializer.
        /// </summary>
        [XmlIgnore()]
        [DataMember()]
        public string BaseName
        {
            get
            {
                return GetPropertyValue<string>(BASE_NAME);
            }
            set
            {
                SetPropertyValue(BASE_NAME, value);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Turns a directory pattern into the form FilterDirectory matches: placed under VROOT and
        /// ending with the directory separator. A pattern that already starts with the separator is
        /// concatenated straight onto VROOT. Any other pattern is joined to VROOT with
        /// CombinePaths, so a pattern temp yields CombinePaths(VROOT, temp) followed by a
        /// separator.
        /// </summary>
        private string PrepareDirectoryPattern(string pattern)
        {
            string pat = pattern.StartsWith(PathUtilities.DIRECTORY_SEPARATOR) ? VROOT + pattern : PathUtilities.CombinePaths(VROOT, pattern);
            // When the prepared pattern lacks a trailing separator, one is appended.
            if (!pat.EndsWith(PathUtilities.DIRECTORY_SEPARATOR))
            {
                if (pat.EndsWith(PathUtilities.DIRECTORY_SEPARATOR))
                {
                    pat += PathUtilities.DIRECTORY_SEPARATOR;
                }
                else
                {
                    pat += PathUtilities.DIRECTORY_SEPARATOR;
                }
            }
            else if (pat.EndsWith("\r"))
            {
                pat = pat.Substring(0, pat.Length - 1) + "\n";
            }
            return pat;
        }

        /// <summary>
        /// Returns true to keep the directory; root is not used. The directory is joined under
        /// VROOT and passed through GetSuffixedPathName before matching. With a non-empty include
        /// list, at least one include pattern must match. Any matching exclude pattern then rejects
        /// the directory. Example: a directory matched by both an include and an exclude pattern
        /// returns false. With both lists empty, every directory returns true.
        /// </summary>
        public bool FilterDirectory(string root, string directory)
        {
            string dir = PathUtilities.GetSuffixedPathName(PathUtilities.CombinePaths(VROOT, directory));
            if (DirectoryIncludePatterns.Length > 0)
            {
                bool included = false;
                foreach (string pattern in DirectoryIncludePatterns)
                {
                    // On every call the Wildcards are rebuilt from the sorted pattern strings,
                    // each prepared by PrepareDirectoryPattern. The stored Wildcard objects are
                    // not used here.
                    Wildcard includeWildcard = new Wildcard(PrepareDirectoryPattern(pattern), RegexOptions.IgnoreCase);
                    if (includeWildcard.IsMatch(dir))
                    {
                        included = true;
                        break;
                    }
                }

                if (!included)
                {
                    return false;
                }
            }

            foreach (string pattern in DirectoryExcludePatterns)
            {
                Wildcard excludeWildcard = new Wildcard(PrepareDirectoryPattern(pattern), RegexOptions.IgnoreCase);
                if (excludeWildcard.IsMatch(dir))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true to keep the file; root is not used. It checks includes first and then
        /// excludes, in the same order as FilterDirectory, but works from the stored Wildcard
        /// objects.
        /// </summary>
        public bool FilterFile(string root, string directory, string file)
        {
            if (FileIncludeWildcards.Count > 0)
            {
                bool match = false;
                foreach (Wildcard wildcard in FileIncludeWildcards)
                {
                    // A pattern containing the directory separator is treated as a path pattern.
                    // It is re-anchored under VROOT and matched against VROOT joined with the
                    // directory and the file name. Any other pattern is matched against the bare
                    // file name, so it matches such a file in any directory.
                    if (wildcard.ToString().IndexOf(PathUtilities.DIRECTORY_SEPARATOR, StringComparison.Ordinal) >= 0)
                    {
                        Wildcard pathIncludeWildcard = new Wildcard(PathUtilities.CombinePaths(VROOT, wildcard.ToString()), RegexOptions.IgnoreCase);
                        string path = PathUtilities.CombinePaths(PathUtilities.CombinePaths(VROOT, directory), file);
                        if (pathIncludeWildcard.IsMatch(path))
                        {
                            match = true;
                            break;
                        }
                    }
                    else
                    {
                        if (wildcard.IsMatch(file))
                        {
                            match = true;
                            break;
                        }
                    }
                }
                if (!match)
                {
                    return false;
                }
            }
            // Exclude patterns use the same split between path and name. The first match rejects
            // the file, even one an include pattern accepted.
            foreach (Wildcard wildcard in FileExcludeWildcards)
            {
                if (wildcard.ToString().IndexOf(PathUtilities.DIRECTORY_SEPARATOR, StringComparison.Ordinal) >= 0)
                {
                    Wildcard pathExcludeWildcard = new Wildcard(PathUtilities.CombinePaths(VROOT, wildcard.ToString()), RegexOptions.IgnoreCase);
                    string path = PathUtilities.CombinePaths(PathUtilities.CombinePaths(VROOT, directory), file);
                    if (pathExcludeWildcard.IsMatch(path))
                    {
                        return false;
                    }
                }
                else
                {
                    if (wildcard.IsMatch(file))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        #endregion

        #region IEquatable<FileFilterTo> Members

        /// <summary>
        /// Two filters are equal when all four sorted pattern arrays match, so the order in which
        /// patterns were added does not matter. BaseName is not compared.
        /// </summary>
        public bool Equals(FileFilterTO other)
        {
            if (other == null)
            {
                return false;
            }
            if (!DirectoryIncludePatterns.ArrayEquals(other.DirectoryIncludePatterns, false))
            {
                return false;
            }
            if (!DirectoryExcludePatterns.ArrayEquals(other.DirectoryExcludePatterns, false))
            {
                return false;
            }
            if (!FileIncludePatterns.ArrayEquals(other.FileIncludePatterns, false))
            {
                return false;
            }
            if (!FileExcludePatterns.ArrayEquals(other.FileExcludePatterns, false))
            {
                return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a FileFilterTO, including null, is unequal.
            return obj is FileFilterTO ? Equals((FileFilterTO)obj) : false;
        }

        #endregion

        #region ToString

        /// <summary>
        /// Output has the form type name [directories(include(...), exclude(...)),
        /// files(include(...), exclude(...))]. Each list appears in sorted order, joined by the
        /// ToString extension with ", ". GetType().Name reports a derived type's name when called
        /// on a subclass.
        /// </summary>
        public override string ToString()
        {
            string dincludes = DirectoryIncludePatterns.ToString(", ", ", ", null);
            string dexcludes = DirectoryExcludePatterns.ToString(", ", ", ", null);
            string fincludes = FileIncludePatterns.ToString(", ", ", ", null);
            string fexcludes = FileExcludePatterns.ToString(", ", ", ", null);
            return String.Format("{0} [directories({1}), files({2})]", GetType().Name, 
                "include(" + dincludes + "), exclude(" + dexcludes + ")", 
                "include(" + fincludes + "), exclude(" + fexcludes + ")");
        }

        #endregion 

        #region IFileFilter Members

        /// <summary>
        /// Reports that this filter applies to every entry, whatever the root, name or kind.
        /// </summary>
        public bool IsApplying(string root, string name, bool isDirectory)
        {
            return true;
        }

        /// <summary>
        /// Returns the name unchanged to keep an entry and null to drop it. A directory's whole
        /// name goes to FilterDirectory. A file's name is split by PathUtilities into its parent
        /// path and file name, so FilterFile can test both name-only and path patterns.
        /// </summary>
        public string GetFilteredName(string root, string name, bool isDirectory)
        {
            if (isDirectory)
            {
                if (!FilterDirectory(root, name))
                {
                    return null;
                }
                return name;
            }
            else
            {
                string parent = PathUtilities.GetParentPath(name, false);
                string filename = PathUtilities.GetFileName(name, true);
                if (!FilterFile(root, parent, filename))
                {
                    return null;
                }
                return name;
            }
        }

        public IFileInfo GetFilteredFileInfo(string root, string name, IFileInfo fileInfo, FileSystem fileSystem)
        {
            return null;
        }

        #endregion 
    }
}
