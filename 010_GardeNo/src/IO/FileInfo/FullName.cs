namespace GardeNo.IO.FileInfo
{
    using GardeNo.Utilities;
    using GardeNo.Utilities.Extensions;

    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Describes a transaction path, which is the only way current transactional parts are describing files.
    /// </summary>
    public static class FullName
    {
        /// <summary>
        /// The root directory step in a full name.
        /// </summary>
        private static readonly string ROOT_SEPARATOR = PathUtilities.DIRECTORY_SEPARATOR;

        /// <summary>
        /// The entering directory separator.
        /// </summary>
        private static readonly string STEP_ENTERING_DIRECTORY_SEPARATOR = PathUtilities.DIRECTORY_SEPARATOR;

        /// <summary>
        /// The exiting directory separator.
        /// </summary>
        private static readonly string STEP_EXITING_DIRECTORY_SEPARATOR = STEP_ENTERING_DIRECTORY_SEPARATOR + PathUtilities.DIRECTORY_SEPARATOR;

        /// <summary>
        /// The file or directory name separator.
        /// </summary>
        private static readonly char NAME_SEPARATOR = PathUtilities.DIRECTORY_SEPARATOR_CHAR;

        /// <summary>
        /// DIRECTORY_SEPARATOR is used both as the path separator and as the step markers, so one
        /// trailing separator means entering and two mean exiting.
        /// </summary>
        private static readonly string TEMP_PATH_NAME_SEPARATOR = PathUtilities.DIRECTORY_SEPARATOR;

        private static readonly string[] EMPTY_SEGMENTS = new string[0];

        /// <summary>
        /// Reperesents the <see cref="StringComparer"/> used to compare two transaction paths.
        /// </summary>
        public static readonly IComparer<string> FULL_NAME_COMPARER_CASE_INSENSITIVE = new CaseFullNameComparer(false);

        /// <summary>
        /// Reperesents the <see cref="StringComparer"/> used to compare two transaction paths.
        /// </summary>
        public static readonly IComparer<string> FULL_NAME_COMPARER_CASE_SENSITIVE = new CaseFullNameComparer(true);

        /// <summary>
        /// Builds the full file or directory name (which can also apply hardlink or symbolic links).
        /// </summary>
        /// <remarks>
        /// Any informations regarding the optional entering token are only evaluated whene the last step of <paramref name="targetPath" />
        /// is a directory.
        /// Example: If <paramref name="targetPath" /> = DIRECTORY_SEPARATOR and <paramref name="isDirectory" /> = true,
        /// and isEntering = true, the returned value is DIRECTORY_SEPARATOR + DIRECTORY_SEPARATOR (= "\\").
        /// </remarks>
        /// <param name="targetPath">The absolute path.</param>
        /// <param name="isDirectory">if set to <c>true</c> when target path is a directory.</param>
        /// <param name="isEntering">if set to <c>true</c> when target path is a directory and is entering that.</param>
        /// <returns>Returns the full file name.</returns>
        public static string GetFullName(string targetPath, bool isDirectory, bool isEntering)
        {
            return GetFullName(null, null, targetPath, isDirectory, isEntering);
        }

        /// <summary>
        /// Builds the full file or directory name (which can also apply hardlink or symbolic links).
        /// </summary>
        /// <remarks>
        /// Any informations regarding the optional entering token are only evaluated whene the last step of <paramref name="targetPath" />
        /// is a directory.
        /// </remarks>
        /// <exception cref="ArgumentException">Thrown when base path is not an absolute path.</exception>
        /// <param name="basePath">The base path.</param>
        /// <param name="targetPath">The absolute path to be based on <paramref name="basePath" />.</param>
        /// <param name="isDirectory">if set to <c>true</c> when target path is a directory.</param>
        /// <param name="isEntering">if set to <c>true</c> when target path is a directory and is entering that.</param>
        /// <returns>Returns the full file name.</returns>
        public static string GetFullName(string basePath, string targetPath, bool isDirectory, bool isEntering)
        {
            return GetFullName(basePath, null, targetPath, isDirectory, isEntering);
        }

        /// <summary>
        /// Builds the full file or directory name (which can also apply hardlink or symbolic links).
        /// </summary>
        /// <remarks>
        /// Any informations regarding the optional entering token are only evaluated whene the last step of <paramref name="targetPath" />
        /// is a directory.
        /// </remarks>
        /// <exception cref="ArgumentException">Thrown when base path is not an absolute path.</exception>
        /// <param name="basePath">The base path.</param>
        /// <param name="baseName">An optional name to be substituted for <paramref name="basePath" />.</param>
        /// <param name="targetPath">The absolute path to be based on <paramref name="basePath" />.</param>
        /// <param name="isDirectory">if set to <c>true</c> when target path is a directory.</param>
        /// <param name="isEntering">if set to <c>true</c> when target path is a directory and is entering that.</param>
        /// <returns>Returns the full file name.</returns>
        public static string GetFullName(string basePath, string baseName, string targetPath, bool isDirectory, bool isEntering)
        {
            // Without a base path the target is used as is; otherwise it is made relative to the
            // base.
            string relativePath = string.IsNullOrEmpty(basePath) ? targetPath : PathUtilities.GetRelativePath(basePath, targetPath);

            // remove propably a trailing path name separator
            while (relativePath.EndsWith(TEMP_PATH_NAME_SEPARATOR))
            {
                relativePath = relativePath.Substring(0, relativePath.Length - TEMP_PATH_NAME_SEPARATOR.Length);
            }

            // Strips any path prefix that PathUtilities recognises, so the result always starts
            // with just ROOT_SEPARATOR.
            relativePath = relativePath.Substring(PathUtilities.GetPathPrefix(relativePath).Length);
            // The isEntering flag is ignored for files.
            relativePath = isDirectory ? isEntering ? relativePath + STEP_ENTERING_DIRECTORY_SEPARATOR : relativePath + STEP_EXITING_DIRECTORY_SEPARATOR : relativePath;
            if (!string.IsNullOrEmpty(baseName))
            {
                relativePath = PathUtilities.CombinePaths(baseName, relativePath);
            }

            return ROOT_SEPARATOR + relativePath;
        }

        /// <summary>
        /// Returns the name of the file/object without entering or exiting markers (removes ROOT_SEPARATOR and STEP_[ENTERING|EXITING]_DIRECTORY_SEPARATOR).
        /// </summary>
        /// <param name="fullName">The full file or directory name.</param>
        /// <returns>Returns the clean file name.</returns>
        public static string GetCleanName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return string.Empty;
            }

            int lastCharacter = fullName.Length - 1;
            // Stops at index 0, so a name made only of separators leaves one character, which the
            // root strip below then removes.
            while (lastCharacter > 0 && fullName[lastCharacter] == NAME_SEPARATOR)
            {
                lastCharacter--;
            }

            int start = fullName.StartsWith(ROOT_SEPARATOR) ? ROOT_SEPARATOR.Length : 0;
            int length = (lastCharacter + 1) - start;
            // A root-only or separator-only name gives an empty clean name.
            return length > 0 ? fullName.Substring(start, length) : string.Empty;
        }

        /// <summary>
        /// Evaluates the given clean name variable to a valid target path.
        /// This is used to point at a file. Any ROOT_SEPARATOR and
        /// STEP_[ENTERING|EXITING]_DIRECTORY_SEPARATOR are not added to the name.
        /// </summary>
        /// <param name="fullName">Clean path, <see cref="GetCleanName"/> returns a valid clean name.</param>
        /// <returns>Returns a complete evaluted clean name.</returns>
        public static string AsFullFileName(this string fullName)
        {
            string cleanName = GetCleanName(fullName);
            return ROOT_SEPARATOR + cleanName;
        }

        /// <summary>
        /// Evaluates the given name variable to a valid target path.
        /// This is used to point to a direcory to start discovering another pth,
        /// the directory is marked as being eneterd. Any ROOT_SEPARATOR and
        /// FOLDER_[ENTERING|EXITING]_SEPARATOR are added to the name.
        /// </summary>
        /// <param name="fullName">The path name.</param>
        /// <param name="entering">When true indicated that we are entering that, when false exiting it.</param>
        /// <returns>Returns a complete evaluted name.</returns>
        public static string AsFullDirectoryName(this string fullName, bool entering = true)
        {
            return AsFullFileName(fullName) + (entering ? STEP_ENTERING_DIRECTORY_SEPARATOR : STEP_EXITING_DIRECTORY_SEPARATOR);
        }

        /// <summary>
        /// Wheter the passed in string is properly defining a absolute path.
        /// </summary>
        /// <param name="fullName">The path name.</param>
        /// <returns>
        ///   <c>true</c> if the full name is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFullName(string fullName)
        {
            return !string.IsNullOrEmpty(fullName) && fullName.StartsWith(ROOT_SEPARATOR);
        }

        /// <summary>
        /// Indicated wheter the path name indicates a file.
        /// </summary>
        /// <param name="fullName">The path name.</param>
        /// <returns>
        ///   <c>true</c> if the full name is a file; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFile(string fullName)
        {
            // Any name not ending in a separator is a file, so an exiting marker (two separators)
            // is also a directory, since it ends in one.
            return IsFullName(fullName) && !fullName.EndsWith(STEP_ENTERING_DIRECTORY_SEPARATOR);
        }

        /// <summary>
        /// Indicated wheter the path name indicates a directory.
        /// </summary>
        /// <param name="fullName">The path name.</param>
        /// <returns>
        ///   <c>true</c> if the full name is a directory; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsDirectory(string fullName)
        {
            return IsFullName(fullName) && fullName.EndsWith(STEP_ENTERING_DIRECTORY_SEPARATOR);
        }

        /// <summary>
        /// Indicates wheter the path name indicates a directory which we are about to enter.
        /// </summary>
        /// <param name="fullName">The path name.</param>
        /// <returns>
        ///   <c>true</c> if the full name is a directory to be entered; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsEnteringDirectory(string fullName)
        {
            // Entering means ending in exactly one separator, because the exiting marker also ends
            // with the entering marker.
            return IsDirectory(fullName) && !IsExitingDirectory(fullName);
        }

        /// <summary>
        /// Indicates wheter the path name indicates a directory which we are about to exit.
        /// </summary>
        /// <param name="fullName">The path name.</param>
        /// <returns>
        ///   <c>true</c> if the full name is a directory to be exited; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsExitingDirectory(string fullName)
        {
            return IsDirectory(fullName) && fullName.EndsWith(STEP_EXITING_DIRECTORY_SEPARATOR);
        }

        /// <summary>
        /// Compares for case sensitive or insensitive names.
        /// </summary>
        private sealed class CaseFullNameComparer : IFileNameComparer
        {
            /// <summary>
            /// True if case sensitive comparisons shall take place.
            /// </summary>
            private readonly bool caseSensitive;

            public CaseFullNameComparer(bool caseSensitive)
            {
                this.caseSensitive = caseSensitive;
            }

            public int Compare(string x, string y)
            {
                // Reference or value equality of the strings, including both null, gives 0; null
                // sorts before any string.
                if (x == y)
                {
                    return 0;
                }

                if (x == null)
                {
                    return -1;
                }

                if (y == null)
                {
                    return 1;
                }

                bool xdir = IsDirectory(x);
                bool ydir = IsDirectory(y);
                bool xenter = IsEnteringDirectory(x);
                bool yenter = IsEnteringDirectory(y);
                return this.Compare(x, xdir, xenter, y, ydir, yenter);
            }

            public int Compare(string x, bool xdir, bool xenter, string y, bool ydir, bool yenter)
            {
                if (x == y)
                {
                    return 0;
                }

                if (x == null)
                {
                    return -1;
                }

                if (y == null)
                {
                    return 1;
                }

                // Splits into segments; the two flags passed to the Split extension decide how
                // empty segments are treated.
                string[] xData = string.IsNullOrEmpty(x) ? EMPTY_SEGMENTS : x.Split(TEMP_PATH_NAME_SEPARATOR, false, true);
                string[] yData = string.IsNullOrEmpty(y) ? EMPTY_SEGMENTS : y.Split(TEMP_PATH_NAME_SEPARATOR, false, true);
                for (int i = 0, max = Math.Min(xData.Length, yData.Length); i < max; i++)
                {
                    // Every segment but the last is a directory; the last one takes the caller's
                    // xdir/ydir, and that same value is also passed as the entering flag.
                    int pathResult = this.CompareStep(xData[i], i < xData.Length - 1 | xdir, i < xData.Length - 1 | xdir, yData[i], i < yData.Length - 1 | ydir, i < yData.Length - 1 | ydir);
                    if (pathResult != 0)
                    {
                        return pathResult;
                    }
                }

                if (xData.Length == yData.Length)
                {
                    return 0;
                }
                else if (xData.Length < yData.Length)
                {
                    // When x is a prefix of y, an entering directory x sorts before its contents,
                    // while a file or exiting directory x sorts after them.
                    return !xdir ? 1 : !xenter ? 1 : -1;
                }
                else
                {
                    return !ydir ? -1 : !yenter ? -1 : 1;
                }
            }

            public int CompareFileNames(string x, string y)
            {
                return this.Compare(x, false, false, y, false, false);
            }

            public int CompareDirectoryNames(string x, bool xenter, string y, bool yenter)
            {
                return this.Compare(x, true, xenter, y, true, yenter);
            }

            private string CreateShortFileName(string name, char tail)
            {
                // This code violates CA1062 by intention.
                int indexDot = name.LastIndexOf('.');
                // An extension is only recognised when at least two characters follow the last
                // dot; for "a.b" the dot is treated as an ordinary character.
                if (indexDot + 3 > name.Length)
                {
                    indexDot = -1;
                }

                StringBuilder buffer = new StringBuilder();
                bool isDot = false;
                bool hadCut = false;
                for (int i = 0; i < name.Length; i++)
                {
                    if (i == indexDot)
                    {
                        buffer.Append('.');
                        isDot = true;
                    }
                    else if ("+,;=[]".IndexOf(name[i]) >= 0)
                    {
                        // NOP
                    }
                    else
                    {
                        if (isDot || !hadCut)
                        {
                            buffer.Append(name[i]);
                            // Once the base name exceeds 8 characters it is cut to 6 plus '~' and
                            // the tail, and further base characters are skipped;
                            // "longfilename.txt" with tail '1' becomes "LONGFI~1.TXT".
                            if (!isDot && buffer.Length > 8)
                            {
                                buffer.Length = 6;
                                buffer.Append('~');
                                buffer.Append(tail);
                                hadCut = true;
                            }
                        }
                    }
                }

                return buffer.ToString().ToUpperInvariant();
            }

            private int CompareStep(string x, bool xmultiple, bool xenter, string y, bool ymultiple, bool yenter)
            {
                // A directory step sorts before a final file step at the same depth.
                if (xmultiple != ymultiple)
                {
                    return xmultiple ? -1 : 1;
                }

                int result = string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
                bool flagShortName = false;
                // When names differ in length and exactly one already matches its own short-name
                // length, that one sorts first; here the comparison also ignores case.
                if (result != 0 && x.Length != y.Length)
                {
                    string shortX = this.CreateShortFileName(x, '1');
                    string shortY = this.CreateShortFileName(y, '1');
                    if (x.Length == shortX.Length || y.Length == shortY.Length)
                    {
                        if (x.Length != shortX.Length || y.Length != shortY.Length)
                        {
                            result = x.Length == shortX.Length ? -1 : 1;
                            flagShortName = true;
                        }
                    }
                }

                // Case-sensitive mode only breaks ties that ignoring case left equal.
                if (result == 0 && !flagShortName && this.caseSensitive)
                {
                    result = string.Compare(x, y, StringComparison.Ordinal);
                }

                // For equal directory names, the entering form sorts before the exiting form.
                if (result == 0 && xmultiple && xenter != yenter)
                {
                    return xenter ? -1 : 1;
                }

                // Normalises the result to -1, 0 or 1.
                return result < 0 ? -1 : result > 0 ? 1 : 0;
            }
        }

        public interface IFileNameComparer : IComparer<string>
        {
            int Compare(string x, bool xdir, bool xenter, string y, bool ydir, bool yenter);

            int CompareFileNames(string x, string y);

            /// <summary>
            /// Compares the given to filenames to find out, which one is the greater.
            /// </summary>
            /// <remarks>
            /// When filenames are not equal, but equivallent; that is x is an accepted 8.3
            /// name for y and vice versa, asummes like one file name did not have a 8.3 part.
            /// That fragment leads to the extraordinarily and confusing situation, where
            /// <see cref="Compare(string, string)"/> will not return 0.
            /// </remarks>
            /// <param name="x">The x file name.</param>
            /// <param name="xenter">if set to <c>true</c> x is a directory that is about to be entered.</param>
            /// <param name="y">The y file name.</param>
            /// <param name="yenter">if set to <c>true</c> y is a directory that is about to be entered.</param>
            /// <returns>
            /// A signed integer that indicates wheter x preceedes or follows y in the sort order.
            /// </returns>
            int CompareDirectoryNames(string x, bool xenter, string y, bool yenter);
        }
    }
}
