/*
 * Adjusts the cache size limit in ScanBackupSettingsTO according to how free physical memory has
 * changed while the file variant cache grew. Check runs on each tick of a timer set to 30 seconds.
 * On its first run it records a baseline of free memory and cache size. Later runs estimate how
 * much memory each unit of cache growth costs, then lower or raise the shared limit against a
 * floor of 13% of the baseline. Check reads Logger and FileVariantStore, so both need to be set
 * before watching starts.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using GardeNo.Logging;
using GardeNo.Threading;
using GardeNo.Utilities;
using GardeNo.Win32;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.Options;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full {
	public class FreeMemoryWatcher : AbstractWatcher {
		#region Fields

		/// <summary>
		/// Fraction of the baseline free memory that serves as the floor; a baseline of
		/// 1,000,000,000 bytes gives 130,000,000.
		/// </summary>
		public const float MIN_FREE_MEMORY_FACTOR = 0.13F;

		public static readonly TimeSpan RECHECK_TIME_SPAN = TimeSpan.FromSeconds(30);

		private readonly SingleThreadTimer _recheckTimer;

		private UInt64 CacheSizeOld;

		/// <summary>
		/// MaxValue means no baseline has been taken yet; Check records one on its first run.
		/// </summary>
		private UInt64 FreePhysicalMemoryOld = UInt64.MaxValue;

		#endregion

		#region Constructors

		public FreeMemoryWatcher() {
			_recheckTimer = new SingleThreadTimer(RECHECK_TIME_SPAN, false);
			_recheckTimer.Tick += HandleRecheckTimerTick;
		}

		#endregion

		#region Properties

		public ILogger Logger { get; set; }

		public FileVariantStore FileVariantStore { get; set; }

		#endregion

		#region Methods

		protected override void OnStartWatching() {
			_recheckTimer.Start(true);
		}

		protected override void OnStopWatching() {
			_recheckTimer.Stop();
			// Restoring the sentinel makes the next start take a fresh baseline.
			FreePhysicalMemoryOld = UInt64.MaxValue;
			CacheSizeOld = 0;
		}

		private void HandleRecheckTimerTick(SingleThreadTimer e) {
			this.Check();
		}

		public void Check() {
			try {
				MemoryInfo memoryInfo = new MemoryInfo();
				UInt64 freePhysicalMemory = memoryInfo.FreePhysicalMemory;
				UInt64 minFreePhysicalMemory;

				this.Logger.Debug(
					"PhysicalMemory: {0}, CurrentProcessSize: {1}",
					ByteUnitConverter.ConvertByteToByteUnitString(freePhysicalMemory, true, CultureInfo.InvariantCulture),
					ByteUnitConverter.ConvertByteToByteUnitString(memoryInfo.CurrentProcessSize, true,
						CultureInfo.InvariantCulture));
				// The baseline is set only here, so later calls compare against the first reading,
				// not the previous one.
				if (FreePhysicalMemoryOld == UInt64.MaxValue) {
					//first Call
					FreePhysicalMemoryOld = freePhysicalMemory;
					CacheSizeOld = this.FileVariantStore.CacheSize;
				}
				else if (CacheSizeOld < this.FileVariantStore.CacheSize && freePhysicalMemory < FreePhysicalMemoryOld) {
					//Varianten und freier Speicher hat sich verändert
					UInt64 cacheSizeDifference = this.FileVariantStore.CacheSize - CacheSizeOld;
					UInt64 differenceUsedPhysicalMemoryPerByte = FreePhysicalMemoryOld - freePhysicalMemory;
					// Memory lost per unit of cache growth, with a minimum of 200: a drop of
					// 500,000 bytes over 1,000 units of growth gives 500.
					UInt64 physicalMemoryPerGigabyte = differenceUsedPhysicalMemoryPerByte / cacheSizeDifference;
					physicalMemoryPerGigabyte = physicalMemoryPerGigabyte < 200 ? 200 : physicalMemoryPerGigabyte;

					minFreePhysicalMemory = (UInt64)Math.Round(FreePhysicalMemoryOld * MIN_FREE_MEMORY_FACTOR);
					if (freePhysicalMemory <= minFreePhysicalMemory &&
					    this.FileVariantStore.CacheSize <
					    ScanBackupSettingsTO.Instance.CacheSizeState.Value) {
						// With a floor of 130,000,000, free memory of 100,000,000 and a ratio of
						// 500, this gives 60,000, so the limit becomes the current cache size
						// minus 60,000.
						UInt64 newCache = (minFreePhysicalMemory - freePhysicalMemory) / physicalMemoryPerGigabyte;
						UInt64 oldCacheSize = ScanBackupSettingsTO.Instance.CacheSizeState.Value;
						ScanBackupSettingsTO.Instance.CacheSizeState.SetValue(this.FileVariantStore.CacheSize - newCache);
						if (oldCacheSize != ScanBackupSettingsTO.Instance.CacheSizeState.Value) {
							this.Logger.Debug(
								"freier physikalicher Speicher von {0} ist gefallen. Cachegröße verringert sich von {1} auf {2}",
								ByteUnitConverter.ConvertByteToByteUnitString(freePhysicalMemory, true,
									CultureInfo.InvariantCulture),
								oldCacheSize,
								ScanBackupSettingsTO.Instance.CacheSizeState.Value);
						}
					}
					else if (freePhysicalMemory > minFreePhysicalMemory &&
					         this.FileVariantStore.CacheSize >= (ScanBackupSettingsTO.Instance.CacheSizeState.Value * 0.95)) {
						// Applies only when the cache has reached at least 95% of its limit; the
						// surplus above the floor, divided by the ratio, is added to the current
						// cache size.
						UInt64 newCache = (freePhysicalMemory - minFreePhysicalMemory) / physicalMemoryPerGigabyte;
						UInt64 oldCacheSize = ScanBackupSettingsTO.Instance.CacheSizeState.Value;
						ScanBackupSettingsTO.Instance.CacheSizeState.SetValue(this.FileVariantStore.CacheSize + newCache);
						if (oldCacheSize != ScanBackupSettingsTO.Instance.CacheSizeState.Value) {
							this.Logger.Debug(
								"Cachegroesse von {0} kann von {1} um den freien physikalischen Speicher von {2} auf {3} erhoeht werden",
								this.FileVariantStore.CacheSize,
								oldCacheSize,
								ByteUnitConverter.ConvertByteToByteUnitString(freePhysicalMemory, true,
									CultureInfo.InvariantCulture),
								ScanBackupSettingsTO.Instance.CacheSizeState.Value);
						}
					}
				}
			}
			catch (Exception ex) {
				// Any failure during a check is logged and watching is stopped.
				this.Logger.Exception(LogLevel.Error, ex, "Allgemeiner Fehler");
				this.StopWatching();
			}
		}

		#endregion
	}
}
