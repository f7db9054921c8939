/*
 * Works out where cached information about backup sets is kept on the local machine. It builds a
 * per-application data folder once from the common application data folder plus the assembly's
 * company and product name, puts a cache subfolder under it, and derives one flat folder name per
 * backup-set directory by flattening that directory's path.
 */
using System;
using System.Configuration;

using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO
{
    public static class BackupSetCache
    {
        public const string BACKUP_SET_CACHE_DIR = "CachedBackupSets";

        public const string UNAVAILABLE_BACKUPS_DIR = "Unavailable Backupsets";

        private static string hardlinkBackupDataDir;

        private static string backupSetsCacheDir;

        static BackupSetCache()
        {
        }

        /// <summary>
        /// Computed on first access and then cached in a static field. When no common application
        /// data folder is found, it falls back to the folder of the per-user configuration file. It
        /// then appends the assembly's company and the part of its name before the first dot, so a
        /// name A.B.C adds A, while a name starting with a dot is kept whole.
        /// </summary>
        public static string HardlinkBackupDataDir
        {
            get
            {
                if (hardlinkBackupDataDir == null)
                {
                    string outputDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    if (string.IsNullOrEmpty(outputDir))
                    {
                        outputDir = PathUtilities.GetParentPath(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
                    }
                    System.Reflection.Assembly assembly = AssemblyHelper.GetAssembly();
                    if (assembly != null)
                    {
                        outputDir = PathUtilities.CombinePaths(outputDir, AssemblyHelper.GetAssemblyCompany(assembly));
                        string pn = AssemblyHelper.GetAssemblyName(assembly);
                        if (pn.IndexOf('.') > 0) pn = pn.Substring(0, pn.IndexOf('.'));
                        outputDir = PathUtilities.CombinePaths(outputDir, pn);
                    }
                    hardlinkBackupDataDir = outputDir;
                }
                return hardlinkBackupDataDir;
            }
        }

        public static string BackupSetsCacheDir
        {
            get
            {
                if (backupSetsCacheDir == null)
                {
                    backupSetsCacheDir = PathUtilities.CombinePaths(HardlinkBackupDataDir, "CachedBackupSets");
                }
                return backupSetsCacheDir;
            }
        }

        public static string GetBackupSetCacheDirectory(string backupSetDirectory)
        {
            ArgumentChecker.CheckNotNull(backupSetDirectory, "backupSetDirectory");

            return PathUtilities.CombinePaths(BackupSetsCacheDir, PathName2FileName(backupSetDirectory));
        }

        /// <summary>
        /// Turns a path into a single folder name: it strips long-path and UNC prefixes, maps
        /// backslashes and colons to underscores, and keeps only the last 250 characters. Example:
        /// a cleaned path \\host\share\dir loses its leading two backslashes and becomes
        /// host_share_dir.
        /// </summary>
        public static string PathName2FileName(string fileName)
        {
            string f = PathUtilities.GetCleanPathName(fileName);
            if (f.StartsWith("\\\\?\\UNC\\")) f = f.Remove(0, 8);
            // Strips the whole device-root prefix so the share maps like its plain UNC form.
            if (f.StartsWith("\\\\?\\GLOBALROOT\\Device\\Mup\\")) f = f.Remove(0, 26);
            if (f.StartsWith("\\\\?\\")) f = f.Remove(0, 4);
            if (f.StartsWith("\\\\")) f = f.Remove(0, 2);

            f = f.Replace('\\', '_');
            f = f.Replace(':', '_');
            f = f.Replace("_ _", "_");

            if (f.Length > 250) f = f.Substring(f.Length - 250);
            return f;
        }
    }
}
