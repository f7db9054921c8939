using GardeNo.IO.FileInfo;
using GardeNo.Progress;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
    /* ###################################################################################### */

    /// <summary>
    /// Extension methods for <see cref="ITaskInfo"/> which are used by the backup jobs.
    /// </summary>
    public static class BackupWorkTaskExtension
    {
        /// <summary>
        /// Arguments stored in <see cref="ITaskInfo"/>.
        /// </summary>
        #region Arguments

        public const string ARG_OPERATION = "operation";
        /// <summary>
        /// The keys are the lower-case names that GetCalculatedValue matches, so "fullname" is
        /// reachable through both the stored argument and the calculated value.
        /// </summary>
        public const string ARG_FULL_NAME = "fullname";
        public const string ARG_ORIGINAL_PATH = "originalpath";
        public const string ARG_TARGET_PATH = "targetpath";
        public const string ARG_SOURCE_PATH = "sourcepath";
        public const string ARG_SOURCE_DISPLAY_PATH = "sourcedisplaypath";
        public const string ARG_FILE_INFO = "fileinfo";

        #endregion

        /// <summary>
        /// Sets the specified data to the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <param name="name">The target name (maybe original name).</param>
        /// <param name="targetPath">The target path.</param>
        /// <param name="finfo">The <see cref="IFileInfo"/> object used to display additional informations in process.</param>
        #region Set

        public static void Set(this ITaskInfo taskInfo, string name, string targetPath, IFileInfo finfo)
        {
            // The task itself is not checked here, unlike the other overloads, so a null task
            // fails only on the first indexer write.
            ArgumentChecker.CheckNotNull(name, "name");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            // This overload always resets the operation to None and clears the original and source
            // paths, so values left by a previous file on the same task never leak into this one.
            taskInfo[ARG_OPERATION] = Backup.BackupOperation.None;
            taskInfo[ARG_FULL_NAME] = name;
            taskInfo[ARG_TARGET_PATH] = targetPath;

            // A source display path of null makes GetSourceDisplayPath fall back to the source
            // path, which is also null here, so the source-based getters return null.
            taskInfo[ARG_ORIGINAL_PATH] = null;
            taskInfo[ARG_SOURCE_PATH] = null;
            taskInfo[ARG_SOURCE_DISPLAY_PATH] = null;

            taskInfo[ARG_FILE_INFO] = finfo;
        }

        /// <summary>
        /// Sets the specified data to the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <param name="backupWorkItem">The back-up job to execute.</param>
        public static void Set(this ITaskInfo taskInfo, WorkItem.BackupWorkItem backupWorkItem)
        {
            // Only the work item is checked; the task and the name are checked by the overload it
            // delegates to.
            ArgumentChecker.CheckNotNull(backupWorkItem, "backupWorkItem");

            // The work item's Target becomes the file info, and after recalculation that is the
            // target info if one was found, otherwise the source info.
            Set(taskInfo, backupWorkItem.Operation, backupWorkItem.FullName, backupWorkItem.OriginalPath,
                backupWorkItem.TargetPath, backupWorkItem.SourcePath, backupWorkItem.SourceDisplayPath,
                backupWorkItem.Target);
        }

        /// <summary>
        /// Sets the specified data to the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <param name="operation">The back-up operation.</param>
        /// <param name="name">The target name (maybe original name).</param>
        /// <param name="originalPath">The original path.</param>
        /// <param name="targetPath">The target path.</param>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="sourceDisplayPath">The display path of the source (maybe original path).</param>
        /// <param name="finfo">The <see cref="IFileInfo"/> object used to display additional informations in process.</param>
        public static void Set(this ITaskInfo taskInfo, Backup.BackupOperation operation, string name, string originalPath, string targetPath,
            string sourcePath, string sourceDisplayPath, IFileInfo finfo)
        {
            // Unlike the name-and-path overload, the target path may be null here.
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            ArgumentChecker.CheckNotNull(name, "name");

            taskInfo[ARG_OPERATION] = operation;
            taskInfo[ARG_ORIGINAL_PATH] = originalPath;
            taskInfo[ARG_FULL_NAME] = name;
            taskInfo[ARG_TARGET_PATH] = targetPath;
            taskInfo[ARG_SOURCE_PATH] = sourcePath;
            // The fallback is applied when writing, and GetSourceDisplayPath applies it again when
            // reading, so a display path cleared by the other overload still resolves.
            taskInfo[ARG_SOURCE_DISPLAY_PATH] = sourceDisplayPath != null ? sourceDisplayPath : sourcePath;

            taskInfo[ARG_FILE_INFO] = finfo;
        }

        #endregion

        /// <summary>
        /// Gets the calculated value for the specified key.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <param name="key">The key to calculate the appropriate value.</param>
        /// <returns>The calculated value for the specified key.</returns>
        public static object GetCalculatedValue(ITaskInfo taskInfo, string key)
        {
            // Keys match case-insensitively, so "SourceFile" and "sourcefile" give the same value.
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            ArgumentChecker.CheckNotNull(key, "key");

            switch (key.ToLowerInvariant())
            {
                // Several aliases map to one getter: "source" and "sourcepath" both give the
                // source path, "target" and "targetpath" the target path, "name" and "targetfile"
                // the target file name.
                case "source":
                case "sourcepath":
                    return GetSourcePath(taskInfo);

                // "sourcefile" and "sourcedir" derive from the display path rather than the raw
                // source path.
                case "sourcefile":
                    return GetSourceFileName(taskInfo);

                case "sourcedir":
                    return GetSourceDirectory(taskInfo);

                case "target":
                case "targetpath":
                    return GetTargetPath(taskInfo);

                case "targetdir":
                    return GetTargetDirectory(taskInfo);

                case "fullname":
                    return GetFullName(taskInfo);

                case "name":
                case "targetfile":
                    return GetTargetFileName(taskInfo);
            }

            // An unknown key yields null instead of throwing, so callers cannot tell it apart from
            // a known key whose value is unset.
            return null;
        }

        /*
         * Routines for all cases (all backup operations, like directory, file, link and none).
         */
        #region General Get Routines (All Cases) ###########################################

        /// <summary>
        /// Gets the <see cref="Backup.BackupOperation"/> from the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <returns>The backup operation.</returns>
        public static Backup.BackupOperation GetOperation(this ITaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            // The direct cast throws if the operation was never set, because a null cannot be
            // unboxed to the enum.
            return (Backup.BackupOperation)taskInfo[ARG_OPERATION];
        }

        /// <summary>
        /// Gets the 'relative target path' (with extension) from the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <returns>The 'relative target path' (with extension).</returns>
        public static string GetFullName(this ITaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            return (string)taskInfo[ARG_FULL_NAME];
        }

        /// <summary>
        /// Gets the original source of the current back-up process the current <see cref="ITaskInfo" /> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo" /> task.</param>
        /// <returns>The original source of the current back-up process.</returns>
        public static string GetOriginalPath(this ITaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            return (string)taskInfo[ARG_ORIGINAL_PATH];
        }

        /// <summary>
        /// Gets the 'absolute target path' (with name and extension) from the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <returns>The 'absolute target path'.</returns>
        public static string GetTargetPath(this ITaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            return (string)taskInfo[ARG_TARGET_PATH];
        }

        /// <summary>
        /// Sets the 'absolute target path' (with name and extension) to the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <param name="value">The 'absolute target path'.</param>
        public static void SetTargetPath(this ITaskInfo taskInfo, string value)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            taskInfo[ARG_TARGET_PATH] = value;
        }

        /// <summary>
        /// Gets the 'absolute source path' (with name and extension) from the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <returns>The 'absolute source path'.</returns>
        public static string GetSourcePath(this ITaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            return (string)taskInfo[ARG_SOURCE_PATH];
        }

        /// <summary>
        /// Gets the 'source display path' (with name and extension) from the current <see cref="ITaskInfo" /> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo" /> task.</param>
        /// <returns>The 'source display path'.</returns>
        public static string GetSourceDisplayPath(this ITaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            // A null display path falls back to the source path, but an empty string does not,
            // because only null triggers the fallback.
            return (string)taskInfo[ARG_SOURCE_DISPLAY_PATH] ?? GetSourcePath(taskInfo);
        }

        /// <summary>
        /// Gets the <see cref="IFileInfo"/> object used to display additional informations in process by the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <returns>The <see cref="IFileInfo"/> object used to display additional informations in process by the current <see cref="ITaskInfo"/> task.</returns>
        public static IFileInfo GetFileInfo(this ITaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");
            return (IFileInfo)taskInfo[ARG_FILE_INFO];
        }

        #endregion

        /*
         * Routines to support source files or file systems entries (file, directory, link and none).
         */

        #region Get Routines for Source Paths ##############################################

        /// <summary>
        /// Gets the 'source file' (with extension) from the current <see cref="ITaskInfo" /> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo" /> task.</param>
        /// <param name="includeExtension">if set to <c>true</c> [include extension].</param>
        /// <returns>The 'source file' (with extension).</returns>
        public static string GetSourceFileName(this ITaskInfo taskInfo, bool includeExtension = true)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");

            // The display path is used, so the name reflects what the user sees instead of the
            // physical source, for example a snapshot path.
            string path = GetSourceDisplayPath(taskInfo);

            // Null and empty paths both give null, so a caller never receives an empty file name.
            return string.IsNullOrEmpty(path) ? null : PathUtilities.GetFileName(path, includeExtension);
        }

        /// <summary>
        /// Gets the 'source directory' from the current <see cref="ITaskInfo" /> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo" /> task.</param>
        /// <returns>The 'source directory'.</returns>
        public static string GetSourceDirectory(this ITaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");

            string path = GetSourceDisplayPath(taskInfo);

            // For a directory entry the path itself is the directory; otherwise the parent of the
            // file path is returned.
            if (path == null)
                return null;
            else if (GetFileInfo(taskInfo) != null && GetFileInfo(taskInfo).FileType.IsDirectory())
                return path;
            else
                return PathUtilities.GetParentPath(path, false);
        }

        #endregion

        #region Get Routines for Relative Source Paths #####################################

        /// <summary>
        /// Gets the 'relative source path' from the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <param name="targetDirectory">The target directory from the <see cref="IBackup"/> for which the back-up job was created.</param>
        /// <returns>The 'relative source path'.</returns>
        public static string GetRelativeSourcePath(this ITaskInfo taskInfo, string targetDirectory)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");

            // A relative path that leaves the target directory is written with ".." segments.
            string sourcePath = GetSourceDisplayPath(taskInfo);

            if (sourcePath == null)
                return null;
            else
                return PathUtilities.GetRelativePath(targetDirectory, sourcePath, null, "..");
        }

        /// <summary>
        /// Gets the source root relative to the target directory: the full name is stripped from
        /// the end of the display path. For example, "D:\data\docs\a.txt" with full name
        /// "docs\a.txt" leaves the root "D:\data\".
        /// </summary>
        public static string GetRelativeSourcePathRoot(this ITaskInfo taskInfo, string targetDirectory)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");

            string sourcePath = GetSourceDisplayPath(taskInfo);
            string relSourcePath = GetFullName(taskInfo);

            if (sourcePath == null)
                return null;
            else if (!string.IsNullOrEmpty(relSourcePath) && sourcePath.EndsWith(relSourcePath))
            {
                string rootSource = sourcePath.Substring(0, sourcePath.Length - relSourcePath.Length);
                // The clean-path call tidies the remainder, which may end in a trailing separator
                // after stripping.
                return PathUtilities.GetRelativePath(targetDirectory, PathUtilities.GetCleanPathName(rootSource), null, "..");
            }
            else
                return PathUtilities.GetRelativePath(targetDirectory, sourcePath, null, "..");
        }

        #endregion

        /*
         * Routines to support target files or file systems entries (directory, link and none).
         */

        #region Get Routines for Target Paths ##############################################

        /// <summary>
        /// Gets the 'target directory' from the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <returns>The 'target directory'.</returns>
        public static string GetTargetDirectory(this ITaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");

            string path = GetTargetPath(taskInfo);

            // This mirrors GetSourceDirectory, but it is based on the target path and is not
            // affected by the display path.
            if (path == null)
                return null;
            else if (GetFileInfo(taskInfo) != null && GetFileInfo(taskInfo).FileType.IsDirectory())
                return path;
            else
                return PathUtilities.GetParentPath(path, false);
        }

        /// <summary>
        /// Gets the 'target file' (with extension) from the current <see cref="ITaskInfo"/> task.
        /// </summary>
        /// <param name="taskInfo">The current <see cref="ITaskInfo"/> task.</param>
        /// <returns>The 'target file' (with extension).</returns>
        public static string GetTargetFileName(this ITaskInfo taskInfo, bool includeExtension = true)
        {
            ArgumentChecker.CheckNotNull(taskInfo, "taskInfo");

            string path = GetTargetPath(taskInfo);

            // Null and empty target paths give null, as in GetSourceFileName.
            return string.IsNullOrEmpty(path) ? null : PathUtilities.GetFileName(path, includeExtension);
        }

        #endregion
    }

    /* ###################################################################################### */
}
