/*
 * Offline watcher for the backup target. Besides its target-specific stop and abort reasons, it
 * pauses file logging on each registered log adapter when the directory goes offline and resumes
 * it when the directory comes back. The constructor sets the maximum offline time to the base
 * class default.
 */
using GardeNo.Utilities;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;
using GardeNo.Logging;
using ResourceAlias = GardeNo.HardlinkBackup.Engine.Properties.Resources;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.Workers.Scan {
    public class TargetOfflineWatcher : AbstractDirectoryOfflineWatcher {

        public TargetOfflineWatcher() : base() {
            MaxOfflineTime = DEFAULT_MAX_OFFLINE_TIME_SPAN;
        }

        public const string STOP_REASON_TARGET_OFFLINE = "TargetOffline";
        public const string ABORT_REASON_TARGET_OFFLINE_TIMEOUT = "TargetOfflineTimeout";

        /// <summary>
        /// Starts empty. AddLogAdapter replaces it with an array extended by the new adapter, so
        /// every call adds one entry, duplicates included.
        /// </summary>
        FileLogAdapter[] fileLogAdapters = new FileLogAdapter[0];

        public void AddLogAdapter(FileLogAdapter fileLogAdapter) {
            ArgumentChecker.CheckNotNull(fileLogAdapter, "fileLogAdapter");

            fileLogAdapters = fileLogAdapters.Add(fileLogAdapter);
        }

        protected override StringParameters CreateStopReasonOffline() {
            return new StringParameters(STOP_REASON_TARGET_OFFLINE);
        }

        protected override StringParameters CreateAbortReasonOfflineTimeout() {
            return new StringParameters(ABORT_REASON_TARGET_OFFLINE_TIMEOUT);
        }

        protected override void OnDirectoryGoOnline() {
            foreach (FileLogAdapter fileLogAdapter in fileLogAdapters) {
                // Only adapters that are currently offline are resumed, so a repeated online event
                // leaves online adapters alone.
                if (!fileLogAdapter.IsOnline) {
                    Logger.Info("Target online, resume logging to file: {0}", fileLogAdapter.FileName);
                    fileLogAdapter.GoOnline(false);
                }
            }
        }

        protected override void OnDirectoryGoOffline() {
            foreach (FileLogAdapter fileLogAdapter in fileLogAdapters) {
                // Only adapters that are currently online are taken offline, so a repeated offline
                // event does nothing further.
                if (fileLogAdapter.IsOnline) {
                    Logger.Info("Target offline, stop logging to file: {0}", fileLogAdapter.FileName);
                    fileLogAdapter.GoOffline(false, true);
                }
            }
        }
    }
}
