// Stand-in for AlphaFS 2.1.3's Volume, VolumeInfo and DiskSpaceInfo (Windows volume API), and for the hard-link
// lookup behind File.EnumerateHardlinks (FindFirstFileNameW). A path's volume is the mount point from /proc/mounts
// that contains it; sizes come from statvfs(2). Linux cannot list a file's names, so they are found by (device,
// inode) in one scan of the file system (staying on its device), which is kept per mount point and scanned again
// when a file's names no longer match its link count; a file with one link is answered without a scan.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Volume
    {
        /// <summary>The mount point holding the path (longest match in /proc/mounts), with a trailing separator.</summary>
        public static string GetVolumePathName(string path)
        {
            string full = System.IO.Path.GetFullPath(path).TrimEnd('/') + "/";
            return ReadMounts().Select(m => m[1].TrimEnd('/') + "/").Where(m => full.StartsWith(m, StringComparison.Ordinal))
                .OrderByDescending(m => m.Length).FirstOrDefault() ?? "/";
        }

        public static VolumeInfo GetVolumeInfo(string volumePath)
        {
            string mountPoint = GetVolumePathName(volumePath);
            string[] mount = ReadMounts().Last(m => m[1].TrimEnd('/') + "/" == mountPoint);
            return new VolumeInfo(mount[0], mountPoint, mount[2], StatVfs(mountPoint));
        }

        public static DiskSpaceInfo GetDiskFreeSpace(string rootPathName) => new DiskSpaceInfo(GetVolumePathName(rootPathName), StatVfs(rootPathName));

        /// <summary>Device, mount point and type of each line of /proc/mounts (octal escapes such as \040 decoded).</summary>
        internal static IEnumerable<string[]> ReadMounts()
        {
            return System.IO.File.ReadAllLines("/proc/mounts").Select(l => l.Split(' ').Take(3)
                .Select(f => System.Text.RegularExpressions.Regex.Replace(f, @"\\([0-7]{3})", x => ((char)Convert.ToInt32(x.Groups[1].Value, 8)).ToString())).ToArray());
        }

        private static Statvfs StatVfs(string path)
        {
            Statvfs buf;
            UnixMarshal.ThrowExceptionForLastErrorIf(Syscall.statvfs(path, out buf));
            return buf;
        }
    }

    [Serializable]
    public sealed class VolumeInfo
    {
        internal VolumeInfo(string device, string mountPoint, string fileSystemType, Statvfs vfs)
        {
            Name = device;
            FullPath = mountPoint;
            FileSystemName = fileSystemType;
            SerialNumber = (long)vfs.f_fsid;
            MaximumComponentLength = (int)vfs.f_namemax;
            ReadOnlyVolume = (vfs.f_flag & MountFlags.ST_RDONLY) != 0;
            // FAT-like file systems keep no owners, links or sparse files; every Unix file system does.
            bool unix = !new[] { "vfat", "msdos", "exfat", "fat" }.Contains(fileSystemType);
            PersistentAcls = SupportsHardLinks = SupportsReparsePoints = SupportsSparseFiles = CaseSensitiveSearch = unix;
        }

        public string Name { get; }
        public string FullPath { get; }
        public long SerialNumber { get; }
        public int MaximumComponentLength { get; }
        public string FileSystemName { get; }
        public bool CasePreservedNames => true;
        public bool CaseSensitiveSearch { get; }
        public bool Compression => false;
        public bool NamedStreams => false;
        public bool PersistentAcls { get; }
        public bool ReadOnlyVolume { get; }
        public bool SupportsEncryption => false;
        public bool SupportsObjectIds => false;
        public bool SupportsReparsePoints { get; }
        public bool SupportsHardLinks { get; }
        public bool SupportsSparseFiles { get; }
        public bool UnicodeOnDisk => true;
        public bool VolumeIsCompressed => false;
        public bool VolumeQuotas => false;
    }

    [Serializable]
    public sealed class DiskSpaceInfo
    {
        internal DiskSpaceInfo(string driveName, Statvfs vfs)
        {
            DriveName = driveName;
            BytesPerSector = 512;
            SectorsPerCluster = (int)Math.Max(1, vfs.f_frsize / 512);
            TotalNumberOfClusters = (long)vfs.f_blocks;
            NumberOfFreeClusters = (long)vfs.f_bfree;
            TotalNumberOfBytes = (long)(vfs.f_blocks * vfs.f_frsize);
            TotalNumberOfFreeBytes = (long)(vfs.f_bfree * vfs.f_frsize);
            FreeBytesAvailable = (long)(vfs.f_bavail * vfs.f_frsize);
        }

        public string DriveName { get; }
        public int BytesPerSector { get; }
        public int SectorsPerCluster { get; }
        public long TotalNumberOfClusters { get; }
        public long NumberOfFreeClusters { get; }
        public long TotalNumberOfBytes { get; }
        public long TotalNumberOfFreeBytes { get; }
        public long FreeBytesAvailable { get; }
    }

    internal static class HardlinkIndex
    {
        /// <summary>Per mount point: the names of every file with more than one link, by (device, inode).</summary>
        private static readonly Dictionary<string, Dictionary<Tuple<ulong, ulong>, List<string>>> scans =
            new Dictionary<string, Dictionary<Tuple<ulong, ulong>, List<string>>>();

        public static IEnumerable<string> GetNames(string fullPath)
        {
            Stat st = Native.LStat(fullPath);
            if (st.st_nlink <= 1)
                return new[] { fullPath };
            var key = Tuple.Create(st.st_dev, st.st_ino);
            string mountPoint = Volume.GetVolumePathName(fullPath);
            lock (scans)
            {
                Dictionary<Tuple<ulong, ulong>, List<string>> scan;
                List<string> names = null;
                bool fresh = !scans.TryGetValue(mountPoint, out scan);
                if (!fresh && (!scan.TryGetValue(key, out names) || !IsCurrent(names, key, st.st_nlink)))
                    fresh = true;
                if (fresh)
                {
                    scans[mountPoint] = scan = Scan(mountPoint, st.st_dev);
                    scan.TryGetValue(key, out names);
                }
                return (names ?? new List<string> { fullPath }).ToArray();
            }
        }

        /// <summary>True while the kept names are exactly the file's links.</summary>
        private static bool IsCurrent(List<string> names, Tuple<ulong, ulong> key, ulong linkCount)
        {
            Stat st;
            return (ulong)names.Count == linkCount &&
                   names.All(n => Syscall.lstat(n, out st) == 0 && st.st_dev == key.Item1 && st.st_ino == key.Item2);
        }

        private static Dictionary<Tuple<ulong, ulong>, List<string>> Scan(string mountPoint, ulong device)
        {
            var result = new Dictionary<Tuple<ulong, ulong>, List<string>>();
            var pending = new Stack<string>();
            pending.Push(mountPoint.TrimEnd('/'));
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                IntPtr handle = Syscall.opendir(dir.Length == 0 ? "/" : dir);
                if (handle == IntPtr.Zero)
                    continue; // unreadable directories are passed over
                try
                {
                    for (Dirent entry; (entry = Syscall.readdir(handle)) != null;)
                    {
                        if (entry.d_name == "." || entry.d_name == ".." || entry.d_type != 0 && entry.d_type != 4 && entry.d_type != 8)
                            continue; // only directories and regular files (DT_DIR, DT_REG, or DT_UNKNOWN) are looked at
                        string path = dir + "/" + entry.d_name;
                        Stat st;
                        if (Syscall.lstat(path, out st) != 0 || st.st_dev != device)
                            continue; // another file system mounted here
                        var type = st.st_mode & FilePermissions.S_IFMT;
                        if (type == FilePermissions.S_IFDIR)
                            pending.Push(path);
                        else if (type == FilePermissions.S_IFREG && st.st_nlink > 1)
                        {
                            var key = Tuple.Create(st.st_dev, st.st_ino);
                            List<string> names;
                            if (!result.TryGetValue(key, out names))
                                result.Add(key, names = new List<string>());
                            names.Add(path);
                        }
                    }
                }
                finally
                {
                    Syscall.closedir(handle);
                }
            }
            return result;
        }
    }
}
