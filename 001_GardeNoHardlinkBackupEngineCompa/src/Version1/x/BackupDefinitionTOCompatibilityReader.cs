/*
 * Converts a version 1.x backup definition file into a BackupDefinitionTO so that the newer engine
 * can load it. Install adds ReadBackupDefinitionTO to the compatibility deserializer of
 * BackupDefinitionTO once. The static constructor also calls Install, so any use of the class
 * registers the reader. The reader loads the file through the old Engine.BackupDefinition class.
 * It then copies the target path, the source directories with their wildcard filters, the link
 * mode, the finish action, the clean-up tiers and the notification settings into the new object
 * field by field. Any exception during the conversion becomes a null result.
 */
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.IO.FileAccess;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x
{
    public static class BackupDefinitionTOCompatibilityReader
    {
        /// <summary>
        /// Installs the compatibility deserialization for <see cref="BackupDefinitionTOCompatibilityReader"/>.
        /// </summary>
        static BackupDefinitionTOCompatibilityReader ()
        {
            Install ();
        }

        /// <summary>
        /// Guards Install so the method is added only once, whether Install runs from the static
        /// constructor, from Installer.InstallAll, or from both.
        /// </summary>
        private static bool installed = false;

        /// <summary>
        /// Installs the compatibility deserialization for this class.
        /// </summary>
        public static void Install ()
        {
            if (!installed)
            {
                BackupDefinitionTO.BACKUPDEFINITION_COMPATIBILITY_DESERIALIZER.AddFileDeserializationMethod (ReadBackupDefinitionTO);
                installed = true;
            }
        }

        /// <summary>
        /// Returns the converted definition, or null when any step of loading or mapping throws.
        /// </summary>
        public static BackupDefinitionTO ReadBackupDefinitionTO (string filename, IFileAccessBasicRead fileAccess)
        {
            try
            {
                // The old engine class does the actual parsing of the 1.x file; every value copied
                // below is read from this object.
                Engine.BackupDefinition definition = new Engine.BackupDefinition (filename, null);
                BackupDefinitionTO backupDefinition = new BackupDefinitionTO ();
                backupDefinition.FileName = filename;
                backupDefinition.TargetDirectory = definition.BackupPath;

                foreach (Engine.SourceDirectorySetting source in definition.SourceDirectories)
                {
                    // Each old source setting becomes one SourceDirectoryTO with the same path and
                    // name, and its four filter lists are translated entry by entry into the
                    // matching wildcard lists.
                    SourceDirectoryTO sourceDirectory = new SourceDirectoryTO (source.Path, source.Name);
                    foreach (string directoryInclude in source.DirectoryIncludesFilters)
                    {
                        // Every translated wildcard is created with RegexOptions.IgnoreCase, so
                        // the converted filters are case-insensitive.
                        sourceDirectory.Filter.DirectoryIncludeWildcards.Add (new Wildcard (directoryInclude, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                    }
                    foreach (string directoryExclude in source.DirectoryExcludesFilters)
                    {
                        sourceDirectory.Filter.DirectoryExcludeWildcards.Add (new Wildcard (directoryExclude, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                    }
                    foreach (string fileInclude in source.FileIncludesFilters)
                    {
                        sourceDirectory.Filter.FileIncludeWildcards.Add (new Wildcard (fileInclude, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                    }
                    foreach (string fileExclude in source.FileExcludesFilters)
                    {
                        sourceDirectory.Filter.FileExcludeWildcards.Add (new Wildcard (fileExclude, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                    }
                    backupDefinition.SourceDirectories.Add (sourceDirectory);
                }

                // Link traversal is not taken from the old definition; inner and outer links are
                // both fixed to Crop for every converted definition.
                backupDefinition.BackupOptions.InnerLinkBehaviour = FileVariant.LinkTraversalBehaviour.Crop; // Link (reparse point),
                backupDefinition.BackupOptions.OuterLinkBehaviour = FileVariant.LinkTraversalBehaviour.Crop; // Link (reparse point),

                // Maps the old link mode onto BackupMode name by name; a value not listed falls to
                // default and leaves BackupMode at the initial value of the new
                // BackupDefinitionTO.
                switch (definition.BackupOptions.LinkMode)
                {
                    case Engine.BackupOptions.LinkModeEnum.HardLink:
                        backupDefinition.BackupMode = BackupMode.HardLink;
                        break;
                    case Engine.BackupOptions.LinkModeEnum.LinkScript:
                        backupDefinition.BackupMode = BackupMode.LinkScript;
                        break;
                    case Engine.BackupOptions.LinkModeEnum.NoLink:
                        backupDefinition.BackupMode = BackupMode.NoLink;
                        break;
                    default:
                        break;
                }
                // Maps the action run after the backup finishes in the same one-to-one way; an
                // unknown value leaves FinishAction unchanged.
                switch (definition.BackupOptions.FinishOption)
                {
                    case Engine.BackupOptions.FinishOptionEnum.Nothing:
                        backupDefinition.BackupOptions.FinishAction = BackupFinishAction.Nothing;
                        break;
                    case Engine.BackupOptions.FinishOptionEnum.Close:
                        backupDefinition.BackupOptions.FinishAction = BackupFinishAction.Close;
                        break;
                    case Engine.BackupOptions.FinishOptionEnum.Standby:
                        backupDefinition.BackupOptions.FinishAction = BackupFinishAction.Standby;
                        break;
                    case Engine.BackupOptions.FinishOptionEnum.Hibernate:
                        backupDefinition.BackupOptions.FinishAction = BackupFinishAction.Hibernate;
                        break;
                    case Engine.BackupOptions.FinishOptionEnum.Shutdown:
                        backupDefinition.BackupOptions.FinishAction = BackupFinishAction.Shutdown;
                        break;
                    default:
                        break;
                }

                // Each clean-up tier is copied only if it was enabled in the old settings, and a
                // disabled tier leaves its counts at the new object's initial values. For example,
                // with daily enabled at count 7 and weekly disabled, DailyBackupCount becomes 7
                // and DailyPerCount is copied, while the weekly rules are not written.
                if (definition.CleanUpSettings.LastBackupsEnabled)
                {
                    backupDefinition.CleanUpRules.LastBackupCount = definition.CleanUpSettings.LastBackupCount;
                }
                if (definition.CleanUpSettings.HourlyBackupsEnabled)
                {
                    backupDefinition.CleanUpRules.HourlyBackupCount = definition.CleanUpSettings.HourlyBackupCount;
                    backupDefinition.CleanUpRules.HourlyPerCount = definition.CleanUpSettings.HourlyPerCount;
                }
                if (definition.CleanUpSettings.DailyBackupsEnabled)
                {
                    backupDefinition.CleanUpRules.DailyBackupCount = definition.CleanUpSettings.DailyBackupCount;
                    backupDefinition.CleanUpRules.DailyPerCount = definition.CleanUpSettings.DailyPerCount;
                }
                if (definition.CleanUpSettings.WeeklyBackupsEnabled)
                {
                    backupDefinition.CleanUpRules.WeeklyBackupCount = definition.CleanUpSettings.WeeklyBackupCount;
                    backupDefinition.CleanUpRules.WeeklyPerCount = definition.CleanUpSettings.WeeklyPerCount;
                }
                if (definition.CleanUpSettings.MonthlyBackupsEnabled)
                {
                    backupDefinition.CleanUpRules.MonthlyBackupCount = definition.CleanUpSettings.MonthlyBackupCount;
                    backupDefinition.CleanUpRules.MonthlyPerCount = definition.CleanUpSettings.MonthlyPerCount;
                }
                if (definition.CleanUpSettings.AnnualBackupsEnabled)
                {
                    backupDefinition.CleanUpRules.AnnualBackupCount = definition.CleanUpSettings.AnnualBackupCount;
                    backupDefinition.CleanUpRules.AnnualPerCount = definition.CleanUpSettings.AnnualPerCount;
                }
                // RemoveOlderBackups is copied unconditionally, whichever tiers were enabled.
                backupDefinition.CleanUpRules.RemoveOlderBackups = definition.CleanUpSettings.RemoveOlderBackups;

                // When notifications are enabled, the cause and the four e-mail fields are copied
                // and NotificationMode keeps its initial value. When they are disabled, only
                // NotificationMode is set to None and none of the e-mail fields are copied.
                if (definition.NotificationSettings.Enabled)
                {
                    // NotifyOnlyOnErrors true maps to OnlyIfErrorsOccured, and false maps to
                    // Always.
                    if (definition.NotificationSettings.NotifyOnlyOnErrors)
                        backupDefinition.Notifications.NotificationCause = NotificationCause.OnlyIfErrorsOccured;
                    else
                        backupDefinition.Notifications.NotificationCause = NotificationCause.Always;

                    backupDefinition.Notifications.NotificationEMailTo = definition.NotificationSettings.EMailTo;
                    backupDefinition.Notifications.NotificationEMailCc = definition.NotificationSettings.EMailCC;
                    backupDefinition.Notifications.NotificationEMailSubject = definition.NotificationSettings.EMailSubject;
                    backupDefinition.Notifications.NotificationEMailMessage = definition.NotificationSettings.EMailMessage;
                }
                else backupDefinition.Notifications.NotificationMode = NotificationMode.None;

                return (backupDefinition);
            }
            catch
            {
                // Any failure, from the old parser or from the mapping, yields null instead of an
                // exception, so callers have to treat null as an unreadable definition.
                return (null);
            }
        }
    }
}
