/*
 * Turns a version 1.x backup set directory into a BackupSetTO. Install adds ReadBackupSetTO to the
 * compatibility deserializer of BackupSetTO once, and the static constructor also calls Install.
 * The reader prefers the old BackupSetInfo stored in the directory and falls back to the
 * directory's file index when that info is missing. From whichever source it found, it derives the
 * backup mode, and it takes a Broken or Finished status from the directory name.
 */
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.IO.FileAccess;
using GardeNo.Transfer;
using GardeNo.Utilities;
using System;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x
{
    public static class BackupSetTOCompatibilityReader
    {
        #region Constants

        /// <summary>
        /// A set whose last path segment begins with this marker is reported as Broken; for
        /// example, a segment of ~Daily gives Broken and Daily gives Finished.
        /// </summary>
        public const string BROKEN_BACKUPSET_MARKER = "~";

        #endregion Constants

        /// <summary>
        /// Installs the compatibility deserialization for <see cref="BackupSetTOCompatibilityReader"/>.
        /// </summary>
        static BackupSetTOCompatibilityReader ()
        {
            Install ();
        }

        /// <summary>
        /// Ensures the reader is added only once, even when both the static constructor and
        /// Installer.InstallAll call Install.
        /// </summary>
        private static bool installed = false;

        /// <summary>
        /// Installs the compatibility deserialization for this class.
        /// </summary>
        public static void Install ()
        {
            if (!installed)
            {
                BackupSetTO.COMPATIBILITY_DESERIALIZER.AddFileDeserializationMethod (ReadBackupSetTO);
                installed = true;
            }
        }

        /// <summary>
        /// Returns null when the directory has neither set info nor a file index, or when any step
        /// throws.
        /// </summary>
        public static BackupSetTO ReadBackupSetTO (string directory, IFileAccessBasicRead fileAccess)
        {
            try
            {
                Engine.BackupSetInfo info = Engine.BackupSetInfo.ReadFromDirectory (directory);
                // Fallback for a directory with a file index but no set info: the name and date
                // come from the index reader, and the link mode is set to HardLink because nothing
                // else is taken from the index.
                if (info == null && Engine.FileIndex.HasFileIndex (directory))
                {
                    Engine.FileIndex.Reader indexReader = Engine.FileIndex.ReadIndexinDirectory (directory);
                    info = new Engine.BackupSetInfo (indexReader.BackupName);
                    info.BackupDate = indexReader.CreationDate;
                    info.LinkMode = Engine.BackupOptions.LinkModeEnum.HardLink;
                }

                if (info != null)
                {
                    BackupSetTO backupSet = new BackupSetTO (directory, info.BackupName);
                    backupSet.BackupName = info.BackupName;
                    backupSet.BackupDate = info.BackupDate;

                    // An unknown link mode falls to default and leaves BackupMode at the new
                    // object's initial value.
                    switch (info.LinkMode)
                    {
                        case Engine.BackupOptions.LinkModeEnum.HardLink:
                            backupSet.BackupMode = BackupMode.HardLink;
                            break;
                        case Engine.BackupOptions.LinkModeEnum.LinkScript:
                            backupSet.BackupMode = BackupMode.LinkScript;
                            break;
                        case Engine.BackupOptions.LinkModeEnum.NoLink:
                            backupSet.BackupMode = BackupMode.NoLink;
                            break;
                        default:
                            break;
                    }

                    // The status comes only from the directory name and not from any stored value.
                    if (PathUtilities.GetLastPathSegment (directory).StartsWith (BROKEN_BACKUPSET_MARKER))
                        backupSet.BackupStatus = BackupStatus.Broken;
                    else
                        backupSet.BackupStatus = BackupStatus.Finished;

                    return (backupSet);
                }
                else return (null);
            }
            catch
            {
                return (null);
            }
        }
    }
}
