/*
 * Stores the arguments of one backup task in a WorkTaskInfo under fixed string keys and reads them
 * back with typed casts, so callers never repeat the key strings. The Set overloads write every
 * path key in one go. The plain getters return what was stored. The derived getters build file
 * names, directories and relative paths from the stored source display path or target path.
 * Whether a path is a directory comes from the stored file info. GetCalculatedValue lets a caller
 * ask for any of these values by a key string.
 */
using System;
using GardeNo.IO.FileInfo;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.Utilities;
using GardeNo.Worker.Progress;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
    public static class BackupWorkTaskInfoExtension
    {
        /// <summary>
        /// GetCalculatedValue lower-cases the requested key and compares it with these constants,
        /// so any constant it switches on must stay all lower case or it can never match.
        /// </summary>
        public const string ARG_OPERATION = "operation";
        public const string ARG_FULL_NAME = "fullname";
        public const string ARG_ORIGINAL_PATH = "originalpath";
        public const string ARG_TARGET_PATH = "targetpath";
        public const string ARG_SOURCE_PATH = "sourcepath";
        public const string ARG_SOURCE_DISPLAY_PATH = "sourcedisplaypath";
        public const string ARG_FILE_INFO = "fileinfo";
        public const string ARG_TARGET_FILE_SYSTEM_ENTRY_INFO = "targetfilesystementryinfo";

        /// <summary>
        /// Sets the operation to None and nulls the original, source and display paths, so nothing
        /// from an earlier use of the same task info survives next to the new name and target.
        /// </summary>
        public static void Set(this WorkTaskInfo taskInfo, string name, string targetPath, IFileInfo finfo)
        {
            ArgumentChecker.CheckNotNull(name, "name");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");
            taskInfo[ARG_OPERATION] = BackupOperation.None;
            taskInfo[ARG_FULL_NAME] = name;
            taskInfo[ARG_TARGET_PATH] = targetPath;
            taskInfo[ARG_ORIGINAL_PATH] = null;
            taskInfo[ARG_SOURCE_PATH] = null;
            taskInfo[ARG_SOURCE_DISPLAY_PATH] = null;
            taskInfo[ARG_FILE_INFO] = finfo;
        }

        /// <summary>
        /// Copies every field of the work item, with the item's Target stored as the file info.
        /// </summary>
        public static void Set(this WorkTaskInfo taskInfo, BackupWorkItem backupWorkItem)
        {
            ArgumentChecker.CheckNotNull(backupWorkItem, nameof(backupWorkItem));
            Set(taskInfo, backupWorkItem.Operation, backupWorkItem.FullName, backupWorkItem.OriginalPath,
                backupWorkItem.TargetPath, backupWorkItem.SourcePath, backupWorkItem.SourceDisplayPath, backupWorkItem.Target);
        }

        /// <summary>
        /// Unlike the first overload, this one also checks the task info itself for null.
        /// </summary>
        public static void Set(this WorkTaskInfo taskInfo, BackupOperation operation, string name, string originalPath, string targetPath,
            string sourcePath, string sourceDisplayPath, IFileInfo finfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            ArgumentChecker.CheckNotNull(name, "name");
            taskInfo[ARG_OPERATION] = operation;
            taskInfo[ARG_ORIGINAL_PATH] = originalPath;
            taskInfo[ARG_FULL_NAME] = name;
            taskInfo[ARG_TARGET_PATH] = targetPath;
            taskInfo[ARG_SOURCE_PATH] = sourcePath;
            // A missing display path falls back to the source path, so the display key is only
            // null when the source path is null too.
            taskInfo[ARG_SOURCE_DISPLAY_PATH] = sourceDisplayPath ?? sourcePath;
            taskInfo[ARG_FILE_INFO] = finfo;
        }

        /// <summary>
        /// The lookup ignores case: "SourceDir" becomes "sourcedir" and gives GetSourceDirectory.
        /// An unknown key gives null rather than an exception.
        /// </summary>
        public static object GetCalculatedValue(WorkTaskInfo taskInfo, string key)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            ArgumentChecker.CheckNotNull(key, nameof(key));
            switch (key.ToLowerInvariant())
            {
                case ARG_SOURCE_PATH:
                    return GetSourcePath(taskInfo);
                case "sourcefilename":
                    return GetSourceFileName(taskInfo);
                case "sourcedir":
                    return GetSourceDirectory(taskInfo);
                case ARG_TARGET_PATH:
                    return GetTargetPath(taskInfo);
                case "targetdir":
                    return GetTargetDirectory(taskInfo);
                case ARG_FULL_NAME:
                    return GetFullName(taskInfo);
                // "name" returns the target's file name, not the full name stored under
                // "fullname".
                case "name":
                case "targetfilename":
                    return GetTargetFileName(taskInfo);
            }
            return null;
        }

        public static BackupOperation GetOperation(this WorkTaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            return (BackupOperation)taskInfo[ARG_OPERATION];
        }

        public static string GetFullName(this WorkTaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            return (string)taskInfo[ARG_FULL_NAME];
        }

        public static string GetOriginalPath(this WorkTaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            return (string)taskInfo[ARG_ORIGINAL_PATH];
        }

        public static string GetTargetPath(this WorkTaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            return (string)taskInfo[ARG_TARGET_PATH];
        }

        public static void SetTargetPath(this WorkTaskInfo taskInfo, string value)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            taskInfo[ARG_TARGET_PATH] = value;
        }

        public static string GetSourcePath(this WorkTaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            return (string)taskInfo[ARG_SOURCE_PATH];
        }

        public static string GetSourceDisplayPath(this WorkTaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            // Applies the same fallback when reading, so an entry whose display key was nulled
            // still yields the source path.
            return (string)taskInfo[ARG_SOURCE_DISPLAY_PATH] ?? GetSourcePath(taskInfo);
        }

        public static IFileInfo GetFileInfo(this WorkTaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            return (IFileInfo)taskInfo[ARG_FILE_INFO];
        }

        public static string GetSourceFileName(this WorkTaskInfo taskInfo, bool includeExtension = true)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            string fName = GetSourceDisplayPath(taskInfo);
            // Null and empty paths both give null without calling PathUtilities.
            return fName == null || fName.Length == 0 ? null : PathUtilities.GetFileName(fName, includeExtension);
        }

        public static string GetSourceDirectory(this WorkTaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            string path = GetSourceDisplayPath(taskInfo);
            if (path is null) { return null; }
            // A directory's path is already its own directory; anything else, including an entry
            // with no file info, gives its parent path. For "D:\data\a.txt" stored as a file, the
            // result is the parent path of that string.
            return GetFileInfo(taskInfo) != null && GetFileInfo(taskInfo).FileType.IsDirectory() ? path : PathUtilities.GetParentPath(path);
        }

        public static string GetRelativeSourcePath(this WorkTaskInfo taskInfo, string targetDirectory)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            string path = GetSourceDisplayPath(taskInfo);
            // Returns the display path relative to targetDirectory, or null when there is no
            // source.
            return path == null ? null : PathUtilities.GetRelativePath(targetDirectory, path);
        }

        public static string GetRelativeSourcePathRoot(this WorkTaskInfo taskInfo, string targetDirectory)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            string path = GetSourceDisplayPath(taskInfo);
            string displayName = GetFullName(taskInfo);
            if (path == null) { return null; }
            // Strips the full name from the end of the display path to get the root it was backed
            // up from. For example, path "D:\src\docs\a.txt" with full name "docs\a.txt" leaves
            // "D:\src\", which is cleaned and then made relative to targetDirectory.
            if (!string.IsNullOrEmpty(displayName) && path.EndsWith(displayName))
            {
                string displayRoot = path.Substring(0, path.Length - displayName.Length);
                return PathUtilities.GetRelativePath(targetDirectory, PathUtilities.GetCleanPathName(displayRoot));
            }
            // If the full name is empty or is not a suffix, the whole display path is used
            // instead.
            return PathUtilities.GetRelativePath(targetDirectory, path);
        }

        public static string GetTargetDirectory(this WorkTaskInfo taskInfo)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            string path = GetTargetPath(taskInfo);
            if (path is null) { return null; }
            // Uses the same directory-or-parent rule as GetSourceDirectory, applied to the target
            // path.
            return GetFileInfo(taskInfo) != null && GetFileInfo(taskInfo).FileType.IsDirectory() ? path : PathUtilities.GetParentPath(path);
        }

        public static string GetTargetFileName(this WorkTaskInfo taskInfo, bool includeExtension = true)
        {
            ArgumentChecker.CheckNotNull(taskInfo, nameof(taskInfo));
            string fName = GetTargetPath(taskInfo);
            return fName == null || fName.Length == 0 ? null : PathUtilities.GetFileName(fName, includeExtension);
        }
    }
}
