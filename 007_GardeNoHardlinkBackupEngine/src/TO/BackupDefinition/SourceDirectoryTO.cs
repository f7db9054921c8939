/*
 * Describes one backup source directory as a serializable transfer object whose values live in
 * registered property slots of the base class and are written as XML attributes plus a filter
 * element. Path may contain environment variables and a drive label reference, which EffectivePath
 * resolves on each read without changing the stored value. Name is the label this source carries
 * inside a backup set, and every assignment to it is also copied into the filter's BaseName.
 * GetPathForName and GetNameForPath translate between names inside the set and real paths under
 * Path, and the nested Comparer orders sources by Name.
 */
using GardeNo.Transfer;
using GardeNo.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GardeNo.Utilities.Extensions;
using GardeNo.Win32;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
    [Serializable]
    [XmlRoot(ElementName = "directory")]
    [DataContract]
    public class SourceDirectoryTO : AbstractDeepTO, IEquatable<SourceDirectoryTO>
    {
        /// <summary>
        /// Describes <see cref="Path"/> property.
        /// </summary>
        public static readonly PropertyDefinition PATH_PROPERTY = PropertyDefinition.Register<string, SourceDirectoryTO>("Path");
        /// <summary>
        /// Describes <see cref="Name"/> property.
        /// </summary>
        public static readonly PropertyDefinition NAME_PROPERTY = PropertyDefinition.Register<string, SourceDirectoryTO>("Name");

        /// <summary>
        /// Describes <see cref="Filter"/> property.
        /// </summary>
        public static readonly PropertyDefinition FILTER_PROPERTY = PropertyDefinition.Register<FileFilterTO, SourceDirectoryTO>(
            "Filter", () => new FileFilterTO());

        public SourceDirectoryTO() { }

        /// <summary>
        /// Path is assigned before Name because the Name setter also writes to Filter; when no name
        /// is given, the last segment of the path becomes the name, so a source built from a path
        /// ending in "Photos" is called "Photos".
        /// </summary>
        public SourceDirectoryTO(string path, string name=null)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            Path = path;
            Name = name == null ? PathUtilities.GetLastPathSegment(path) : name;
        }

        /// <summary>
        /// Replaces all environment variables with their values.
        /// </summary>
        public void ReplaceEnvironmentVariables()
        {
            // Overwrites Path with its resolved form, so the raw variables and drive label
            // reference are gone and later reads of Path and EffectivePath agree.
            Path = EffectivePath;
        }

        [XmlAttribute("name")]
        [DataMember]
        public string Name
        {
            get { return GetPropertyValue<string>(NAME_PROPERTY); }
            set
            {
                SetPropertyValue(NAME_PROPERTY, value);
                // BaseName is pushed only here, so a Filter assigned after Name keeps whatever
                // BaseName it already had until Name is set again.
                Filter.BaseName= value;
            }
        }

        [XmlIgnore]
        public bool HasName { get { return !String.IsNullOrEmpty(Name); } }

        [DataMember]
        [XmlAttribute("path")]
        public string Path
        {
            get { return GetPropertyValue<string>(PATH_PROPERTY); }
            set { SetPropertyValue(PATH_PROPERTY, value); }
        }

        [XmlIgnore]
        public string EffectivePath
        {
            get
            {
                // Computed on every read and never stored, since the XML and data contracts ignore
                // this property; variables are expanded before the drive label is replaced.
                return DriveUtilities.ReplaceDriveLabel(Path.ReplaceEnvironmentVariables());
            }
        }

        [DataMember]
        [XmlElement("filter")]
        public FileFilterTO Filter
        {
            get { return GetPropertyValue<FileFilterTO>(FILTER_PROPERTY); }
            set { SetPropertyValue(FILTER_PROPERTY, value); }
        }

        public string GetPathForName(string name)
        {
            // An empty name, or one equal to Name under ordinal (case-sensitive) comparison,
            // stands for the source root itself.
            if (String.IsNullOrEmpty(name) || string.Equals(name, Name, StringComparison.Ordinal))
            {
                return Path;
            }
            if (!String.IsNullOrEmpty(Name))
            {
                // Names that begin with the suffixed form of Name lose that prefix before being
                // combined with Path; e.g. if "Photos" suffixes to "Photos\", the name
                // "Photos\2020" yields Path combined with "2020".
                string nameMounted = PathUtilities.GetSuffixedPathName(Name);
                if (name.StartsWith(nameMounted, StringComparison.Ordinal))
                {
                    return PathUtilities.CombinePaths(Path, name.Substring(nameMounted.Length));
                }
                else
                {
                    // Names without that prefix are taken as already relative to Path.
                    return PathUtilities.CombinePaths(Path, name);
                }
            }
            else
            {
                return PathUtilities.CombinePaths(Path, name);
            }
        }

        /// <summary>
        /// Reverse of GetPathForName: an empty path is returned as is, Path itself becomes Name,
        /// and a path under the suffixed form of Path becomes Name combined with the remainder, or
        /// just the remainder when Name is empty.
        /// </summary>
        public string GetNameForPath(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return path;
            }
            if (string.Equals(Path, path))
            {
                return Name;
            }
            string pathDirMounted = PathUtilities.GetSuffixedPathName(Path);
            if (path.StartsWith(pathDirMounted))
            {
                if (!String.IsNullOrEmpty(Name))
                {
                    return PathUtilities.CombinePaths(Name, path.Substring(pathDirMounted.Length));
                }
                else
                {
                    return path.Substring(pathDirMounted.Length);
                }
            }
            else
            {
                // Paths outside this source come back unchanged instead of being rejected.
                return path;
            }
        }

        public bool Equals(SourceDirectoryTO other)
        {
            return base.Equals(other);
        }

        public override string ToString()
        {
            return string.Format("[{0} Name={1}, Path={2}, Filter={3}]", GetType().Name, Name, Path, Filter);
        }

        /// <summary>
        /// Compare <see cref="SourceDirectoryTO"/> instances based on their Name.
        /// </summary>
        /// <remarks>
        /// Null values are ranked lower.
        /// </remarks>
        public class Comparer : IComparer<SourceDirectoryTO>, IComparer
        {
            /// <summary>
            /// Null names sort before any non-null name and equal each other; otherwise
            /// CompareOrdinal compares character codes, so "Zeta" sorts before "alpha".
            /// </summary>
            public int Compare(SourceDirectoryTO x, SourceDirectoryTO y)
            {
                if (x.Name== null) {
                    if (y.Name == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else if (y.Name == null)
                {
                    return 1;
                }
                else
                {
                    return String.CompareOrdinal(x.Name, y.Name);
                }
            }

            public int Compare(object x, object y)
            {
                // The non-generic overload casts both arguments, so an object that is not a
                // SourceDirectoryTO throws InvalidCastException.
                return Compare((SourceDirectoryTO)x, (SourceDirectoryTO)y);
            }
        }
    }
}
