/*
 * Reports drives that come online, for the tray's USB-device backups (Presentation/HardlinkBackupTrayIcon.xaml.cs):
 * every two seconds the ready drives are compared with those of the last look, and DeviceArrived gets the root
 * path (e.g. "E:\") of each new one. With onlyRemovable only removable drives count, else every drive that is not
 * a network drive. Drives present at the start are not reported; a drive that leaves and comes back is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace GardeNo.HardlinkBackup.UI.Services
{
    public sealed class RemovableDriveDetector
    {
        private static readonly TimeSpan POLL_INTERVAL = TimeSpan.FromSeconds(2);

        private readonly bool onlyRemovable;
        private readonly Timer timer;
        private HashSet<string> knownDrives;

        public event Action<string> DeviceArrived;

        public RemovableDriveDetector(bool onlyRemovable)
        {
            this.onlyRemovable = onlyRemovable;
            knownDrives = GetReadyDrives();
            // One-shot, started again after each look, so a slow handler never overlaps the next look.
            timer = new Timer(Poll, null, POLL_INTERVAL, Timeout.InfiniteTimeSpan);
        }

        private HashSet<string> GetReadyDrives()
        {
            return new HashSet<string>(DriveInfo.GetDrives()
                .Where(d => (onlyRemovable ? d.DriveType == DriveType.Removable : d.DriveType != DriveType.Network) && d.IsReady)
                .Select(d => d.Name), StringComparer.OrdinalIgnoreCase);
        }

        private void Poll(object state)
        {
            HashSet<string> drives = GetReadyDrives();
            foreach (string drive in drives.Except(knownDrives))
            {
                DeviceArrived?.Invoke(drive);
            }
            knownDrives = drives;
            timer.Change(POLL_INTERVAL, Timeout.InfiniteTimeSpan);
        }
    }
}
