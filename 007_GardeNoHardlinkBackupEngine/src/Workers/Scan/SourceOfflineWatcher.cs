/*
 * Specializes the directory offline watcher for the backup source. It only supplies the fixed stop
 * reason used when the source goes offline and the abort reason used when the offline timeout is
 * reached.
 */
using GardeNo.Utilities;
using GardeNo.Logging;
using ResourceAlias = GardeNo.HardlinkBackup.Engine.Properties.Resources;
using GardeNo.HardlinkBackup.Engine.Workers.Full;

namespace GardeNo.HardlinkBackup.Engine.Workers.Scan {
    public class SourceOfflineWatcher : AbstractDirectoryOfflineWatcher {

        public SourceOfflineWatcher() : base() {
        }

        public const string STOP_REASON_SOURCE_OFFLINE = "SourceOffline";
        public const string ABORT_REASON_SOURCE_OFFLINE_TIMEOUT = "SourceOfflineTimeout";

        protected override StringParameters CreateStopReasonOffline() {
            return new StringParameters(STOP_REASON_SOURCE_OFFLINE);
        }

        protected override StringParameters CreateAbortReasonOfflineTimeout() {
            return new StringParameters(ABORT_REASON_SOURCE_OFFLINE_TIMEOUT);
        }
    }
}
