/*
 * Reads and writes the scan directory and scan file as named arguments on a WorkerStatus, so scan
 * code can pass them around through one status object. Each accessor first rejects a null status.
 * Setters store the value through the status indexer under the constant keys. Getters read it with
 * GetArgumentValue and cast it to string.
 */
using GardeNo.Utilities;
using GardeNo.Worker;

namespace GardeNo.HardlinkBackup.Engine.Workers.Scan
{
	public static class ScanWorkerStatusExtension
	{
		public const string ARG_SCAN_DIRECTORY = "ScanDirectory";
		public const string ARG_SCAN_FILE = "ScanFile";

		public static string GetScanDirectory(this WorkerStatus workerStatus)
		{
			ArgumentChecker.CheckNotNull(workerStatus, nameof(workerStatus));
			return (string) workerStatus.GetArgumentValue(ARG_SCAN_DIRECTORY, false);
		}

		public static void SetScanDirectory(this WorkerStatus workerStatus, string value)
		{
			ArgumentChecker.CheckNotNull(workerStatus, nameof(workerStatus));
			workerStatus[ARG_SCAN_DIRECTORY] = value;
		}

		public static string GetScanFile(this WorkerStatus workerStatus)
		{
			ArgumentChecker.CheckNotNull(workerStatus, nameof(workerStatus));
			return (string)workerStatus.GetArgumentValue(ARG_SCAN_FILE, false);
		}

		public static void SetScanFile(this WorkerStatus workerStatus, string value)
		{
			ArgumentChecker.CheckNotNull(workerStatus, nameof(workerStatus));
			workerStatus[ARG_SCAN_FILE] = value;
		}
	}
}
