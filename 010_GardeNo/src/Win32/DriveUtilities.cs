/*
 * Answers questions about the drive behind a path: its DriveInfo, its type, whether it is a
 * network drive, and the share that a mapped drive letter points to. Drive letters come from
 * Directory.GetDirectoryRoot and are looked up through the WMI class Win32_LogicalDisk, whose
 * DriveType numbers line up with System.IO.DriveType. A second pair of methods swaps a drive root
 * for a braced volume label and back, so a location can be written without its drive letter.
 * Errors from drives that are not ready make that pair return the path unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Win32
{
    /// <summary>
    /// Class with functions for drives and drive mapping.
    /// </summary>
    public static class DriveUtilities
    {
        static readonly TimeSpan DRIVE_CHECK_TIMEOUT = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Gets the driven info for a specific path or null if not applicable.
        /// </summary>
        /// <param name="path">The path to get the drives info for.</param>
        /// <returns>null if no drive info is present for the path, otherwise the <see cref="DriveInfo"/> instance.</returns>
        public static DriveInfo GetDriveInfoFor(String path)
        {
            ArgumentChecker.CheckNotNull(path, "path");

            // After GetShortPath, UNC, global-root and relative paths are rejected because they
            // have no drive letter to match.
            path = PathUtilities.GetShortPath(path);
            if (PathUtilities.IsUNCPath(path) || PathUtilities.IsGlobalRootPath(path) || !PathUtilities.IsAbsolute(path))
                return null; // Unsupported or invalid

            String driveName = PathUtilities.GetSuffixedPathName(PathUtilities.GetRootPath(path));
            // Uses case-sensitive String.Equals, so the suffixed root built above must have
            // exactly the form of DriveInfo.Name, such as C:\.
            return DriveInfo.GetDrives().FirstOrDefault(d => d.Name.Equals(driveName));
        }

        /// <summary>
        /// Resolve a path on a mapped network drive to its UNC. If the Path is not on a mapped network drive returns the same Path.
        /// To check, whether the Drive is actually available, use CheckDrive() on the Drive Root.
        /// </summary>
        /// <param name="path">the path to check for UNC</param>
        /// <returns>UNC path</returns>
        public static String ResolveToUNC(String path)
        {
            ArgumentChecker.CheckNotNull(path, "path");

            // UNC paths are already in resolved form.
            if (path.StartsWith(@"\\"))
                return path;

            String root = GetRoot(path);

            // A local drive's root is its own letter plus a separator, so the path starts with it
            // and comes back unchanged. For a mapped drive the root is the share: Z:\docs\a.txt
            // with root \\server\share becomes \\server\share\docs\a.txt once the letter is
            // replaced.
            if (path.StartsWith(root))
            {
                return path;
            }
            return path.Replace(GetDriveLetter(path), root);
        }

        /// <summary>
        /// Gets the root path for a drive letter.
        /// If the drive is a mapped drive it returns the UNC path to that root.
        /// </summary>
        /// <param name="path">a path prefixed with a mapped drive</param>
        /// <returns></returns>
        public static String GetRoot(String path)
        {
            ArgumentChecker.CheckNotNull(path, "path");

            ManagementObject mo = new ManagementObject();

            // UNC paths skip WMI; Directory.GetDirectoryRoot gives the share root, such as
            // \\server\share.
            if (path.StartsWith(@"\\"))
                return Directory.GetDirectoryRoot(path);

            String driveLetter = GetDriveLetter(path);
            // Binds the ManagementObject to the Win32_LogicalDisk instance keyed by the drive
            // letter; its properties are fetched when first read.
            mo.Path = new ManagementPath($@"Win32_LogicalDisk='{driveLetter}'");
            UInt32 DriveType = Convert.ToUInt32(mo["DriveType"]);
            String NetworkDrive = Convert.ToString(mo["ProviderName"]);
            mo.Dispose();

            // DriveType 4 is a network drive, the same value as System.IO.DriveType.Network; for
            // such drives ProviderName holds the UNC path of the mapped share, which becomes the
            // root.
            if (DriveType == (UInt32)System.IO.DriveType.Network)
                return NetworkDrive;

            return driveLetter + Path.DirectorySeparatorChar.ToString();
        }

        /// <summary>
        /// Checks if the specified path is on a drive mapped on the network.
        /// Works for UNC paths as well as for local paths that are mapped.
        /// </summary>
        /// <param name="path">path</param>
        /// <returns>true on a network mapped drive</returns>
        public static Boolean IsNetworkDrive(String path) 
        {
            // UNC paths count as network paths here, because GetDriveType answers Network for them
            // without asking WMI.
            return GetDriveType(path) == (Int32)System.IO.DriveType.Network;
        }

        /// <summary>
        /// Walks WMI associations from each physical disk to its partitions, and from each
        /// partition to its logical disks, looking for a logical disk with the path's drive letter.
        /// Any WMI error is swallowed and reported as false.
        /// </summary>
        static Boolean IsLocalNetworkDrive(String path)
        {
            ArgumentChecker.CheckNotNull(path, "path");
            if (PathUtilities.IsUNCPath(path))
                return false; // not applicable here

            String driveLetter = GetDriveLetter(path);
            if (driveLetter == null)
            {
                // no drive
                return false;
            }

            try
            {
                using (ManagementObjectSearcher diskDriveSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                using (ManagementObjectCollection diskDrives = diskDriveSearcher.Get())
                foreach (ManagementObject win32DiskDrive in diskDrives)
                using (win32DiskDrive)
                {
                    using (ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{win32DiskDrive["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                    using (ManagementObjectCollection partitions = partitionSearcher.Get())
                    foreach (ManagementObject win32DiskPartition in partitions)
                    using (win32DiskPartition)
                    {
                        if (win32DiskPartition != null)
                        {
                            using (ManagementObjectSearcher logicalDiskSearcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{win32DiskPartition["DeviceID"]}'}} WHERE AssocClass = Win32_LogicalDiskToPartition"))
                            using (ManagementObjectCollection logicalDisks = logicalDiskSearcher.Get())
                            foreach (ManagementObject win32LogicalDisk in logicalDisks)
                            using (win32LogicalDisk)
                            {
                                if (win32LogicalDisk != null)
                                {
                                    using (ManagementObjectSearcher deviceSearcher = new ManagementObjectSearcher($"SELECT * FROM Win32_LogicalDisk WHERE DeviceID = '{win32LogicalDisk["DeviceID"]}'"))
                                    using (ManagementObjectCollection devices = deviceSearcher.Get())
                                    using (ManagementObjectCollection.ManagementObjectEnumerator logicalDiskEnumerator = devices.GetEnumerator())
                                    {
                                    logicalDiskEnumerator.MoveNext();
                                    using (ManagementObject logicalDisk = (ManagementObject)logicalDiskEnumerator.Current)
                                    if (logicalDisk != null)
                                    {
                                        UInt32 driveType = Convert.ToUInt32(logicalDisk["DriveType"]);
                                        // A logical disk's DeviceID is the drive letter with its
                                        // colon, compared here without regard to case.
                                        if (driveLetter.ToLowerInvariant().Equals(logicalDisk["DeviceID"].ToString().ToLowerInvariant()))
                                        {
                                            switch (driveType)
                                            {
                                                case (UInt32)System.IO.DriveType.Removable: // removable media
                                                case (UInt32)System.IO.DriveType.CDRom: // CD-ROM
                                                    break;
                                                default:
                                                    if (!win32DiskDrive["Model"].ToString().ToLowerInvariant().Contains("fasp") &&
                                                        !win32DiskDrive["Model"].ToString().ToLowerInvariant().Contains("floppy") &&
                                                        !win32DiskDrive["PNPDeviceID"].ToString().ToLowerInvariant().Contains("usb") &&
                                                        !win32DiskDrive["PNPDeviceID"].ToString().ToLowerInvariant().Contains("scsi"))
                                                    {
                                                        continue;
                                                    }
                                                    break;
                                            }
                                            return true;
                                        }
                                    }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }
            return false;
        }

        static Int32 GetDriveType(String path)
        {
            ArgumentChecker.CheckNotNull(path, "path");

            ManagementObject mo = new ManagementObject();
            // UNC paths are reported as network without a WMI query; any failure in the query
            // yields DriveType.Unknown.
            if (PathUtilities.IsUNCPath(path))
                return (Int32)System.IO.DriveType.Network;

            try
            {
                String driveLetter = GetDriveLetter(path);
                mo.Path = new ManagementPath($@"Win32_LogicalDisk='{driveLetter}'");
                // The WMI DriveType value is cast straight to the DriveType enum's integer,
                // relying on both using the same numbering.
                return (Int32)Convert.ToUInt32(mo["DriveType"]);
            }
            catch
            {
                return (Int32)System.IO.DriveType.Unknown;
            }
            finally
            {
                mo.Dispose();
            }
        }
        
        /// <summary>
        /// Checks if the specified path is on a mapped network drive.
        /// Works for UNC paths as well as for local paths that are mapped.
        /// </summary>
        /// <param name="path">path</param>
        /// <returns>true if the path is on a network mapped drive</returns>
        public static Boolean IsOnMappedNetworkDrive(String path)
        {
            ArgumentChecker.CheckNotNull(path, "path");

            // Unlike IsNetworkDrive, this does not count a UNC path, since such a path is not
            // reached through a mapped letter.
            if (path.StartsWith(@"\\"))
                return false;
            return IsNetworkDrive(path);
        }
  
        static String GetDriveLetter(String path)
        {
            ArgumentChecker.CheckNotNull(path, "path");

            // UNC paths are refused because they have no letter; for a local path the root, such
            // as C:\, has the separator filtered out before the result serves as the
            // Win32_LogicalDisk key.
            if (PathUtilities.IsUNCPath(path))
                throw new ArgumentException("Cannot get drive letter for non-local path.");
            return Directory.GetDirectoryRoot(path).FilterOut(PathUtilities.DIRECTORY_SEPARATOR);
        }


        /// <summary>
        /// Replaces a volume label in a location with its drive letter.
        /// </summary>
        /// <param name="path">the path to replace</param>
        /// <returns>a complete path with a replaced volume label.</returns>
        public static String ReplaceDriveLabel(String path)
        {
            if (String.IsNullOrEmpty(path))
                return path;
            
            try
            {
                // First, get all drive names
                DriveInfo[] drives = DriveInfo.GetDrives();

                // Get actual root path
                String root = PathUtilities.GetRootPath(path);
                // Only the root part can carry a braced label; the rest of the path is kept and
                // appended after the replacement.
                String filepath = path.Substring(root.Length);

                // Each brace-delimited name in the root is compared, ignoring case, with the
                // volume label of every drive passed in as context. The first match is replaced by
                // that drive's cleaned name, and a name without a matching label falls back to the
                // variable's own replacement string. This reverses ReplaceDriveLetter, so {Data}
                // followed by \docs becomes the root of the drive labelled Data followed by \docs.
                return root.ReplaceVariables("{", "}", (v, c) =>
                {
                    foreach (DriveInfo info in (DriveInfo[])c.Context)
                    {
                        try
                        {
                            // Reading VolumeLabel throws for a drive that is not ready; the inner
                            // catch skips that drive so the remaining drives are still checked.
                            if (!String.IsNullOrEmpty(v.Name) && String.Equals(v.Name, info.VolumeLabel, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return PathUtilities.GetCleanPathName(info.Name);
                            }
                        }
                        catch
                        {
                            // Device probably not ready.
                        }
                    }
                    return v.ReplaceString;
                }, drives) + filepath;
            }
            catch
            {
                // There is possibly a device that is not ready, return path unchanged
                return path;
            }
        }

        /// <summary>
        /// Replaces the drive letter of a location with a volume label.
        /// </summary>
        /// <param name="path">the path to replace</param>
        /// <returns>a complete path with a replaced drive letter.</returns>
        public static String ReplaceDriveLetter(String path)
        {
            if (String.IsNullOrEmpty(path))
                return path;

            try
            {
                // Find info for this drive letter
                DriveInfo info = GetDriveInfoFor(path);
                // A path is rewritten only when its drive has a non-blank label; otherwise it is
                // returned as given.
                if (info != null && !String.IsNullOrWhiteSpace(info.VolumeLabel))
                {
                    String root = PathUtilities.GetCleanPathName(PathUtilities.GetRootPath(path));
                    // The trimmed label wrapped in braces replaces the cleaned root: on a drive
                    // labelled Data, D:\docs becomes {Data} followed by the text that came after
                    // the root.
                    return $"{{{info.VolumeLabel.Trim()}}}" + path.Substring(root.Length);
                }
                return path;
            }
            catch
            {
                // There is possibly a device that is not ready, return path unchanged
                return path;
            }
        }
    }
}
