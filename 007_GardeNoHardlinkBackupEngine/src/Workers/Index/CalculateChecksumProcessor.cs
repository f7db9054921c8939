/*
 * A backup work item processor that computes file checksums and stores them in the file infos of
 * work items. GetChecksumTargetFileInfo picks, by CalculateChecksumMode and an optional filter,
 * which file to hash (the original, the source or the target), or null to skip the item.
 * CalculateTotalWork and ProcessFile both go through it, so the estimated work and the real work
 * select the same files. InitializeWork marks the copy options when every checked volume is
 * read-only. ProcessFile reuses a checksum registered in ChecksumCache by an earlier path of the
 * same file, or else computes one and registers it for later paths. It then writes the checksum
 * into the file infos that the mode selects.
 */
using System;
using GardeNo.HardlinkBackup.Engine;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.Workers.WorkItem;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Worker.Error;
using GardeNo.Worker.Progress;

namespace GardeNo.HardlinkBackup.Engine.Workers.Index
{
	public class CalculateChecksumProcessor : BackupWorkItemProcessor
	{
		public static readonly string TASK_ID_CALCULATE_FILE_CHECKSUM = BackupMessages.CalculateFileChecksum.ToString();

		private CalculateChecksumMode m_calculateChecksumMode = CalculateChecksumMode.MissingChecksums;
		/// <summary>
		/// A null filter lets every file through.
		/// </summary>
		private Predicate<IFileInfo> m_calculateChecksumFilesFilter;
		/// <summary>
		/// When true, each hashed item is recalculated after its checksums are set.
		/// </summary>
		private bool m_updateBackupWorkItem;
		private CopyFileOptions m_copyFileOptions = CopyFileOptions.WriteIndexInformation;
		/// <summary>
		/// Decides in which item states totals are counted: Created, PreBackupOperation and
		/// BackupOperation when true, PostBackupOperation when false.
		/// </summary>
		private bool m_preBackup;
		/// <summary>
		/// Holds checksums for link paths that are not yet processed; ProcessFile removes each
		/// entry when it uses it.
		/// </summary>
		private readonly ChecksumCache m_checksumCache = new ChecksumCache();
		/// <summary>
		/// Compared with the item's operation in AllSourceAndLinkedChecksums and
		/// LinkedTargetChecksums mode; the default is FileVariantHardlink.
		/// </summary>
		private BackupOperation m_linkOperation = BackupOperation.FileVariantHardlink;

		public CalculateChecksumProcessor()
		{
		}

		public CalculateChecksumProcessor(CalculateChecksumMode mode, Predicate<IFileInfo> filter = null)
		{
			CalculateChecksumMode = mode;
			CalculateChecksumFilesFilter = filter;
		}

		public CalculateChecksumMode CalculateChecksumMode
		{
			get { return m_calculateChecksumMode; }
			set { m_calculateChecksumMode = value; }
		}

		public Predicate<IFileInfo> CalculateChecksumFilesFilter
		{
			get { return m_calculateChecksumFilesFilter; }
			set { m_calculateChecksumFilesFilter = value; }
		}

		public bool UpdateBackupWorkItem
		{
			get { return m_updateBackupWorkItem; }
			set { m_updateBackupWorkItem = value; }
		}

		public bool PreBackup
		{
			get { return m_preBackup; }
			set { m_preBackup = value; }
		}

		public BackupOperation LinkOperation
		{
			get { return m_linkOperation; }
			set { m_linkOperation = value; }
		}

		private bool CalculateChecksumFilesFilterMatches(IFileInfo file)
		{
			return m_calculateChecksumFilesFilter == null || m_calculateChecksumFilesFilter(file);
		}

		private IFileInfo GetChecksumTargetFileInfo(BackupWorkItem backupWorkItem)
		{
			switch (CalculateChecksumMode)
			{
				// Hashes the original file only when the target is a regular or conflict file, the
				// operation creates the target, and the target lacks a checksum of HashLengthBytes
				// length. The filter is tested on the target. A target checksum of any other
				// length is recomputed.
				case CalculateChecksumMode.MissingChecksums:
					if (backupWorkItem.FileVariant.OriginalFileInfo == null
					    || backupWorkItem.FileVariant.OriginalFileInfo.HasError
					    || (backupWorkItem.Target.FileType != FileType.File && backupWorkItem.Target.FileType != FileType.Conflict)
					    || (!backupWorkItem.Operation.TargetFileCreating(false, false, true))
					    || (backupWorkItem.Target.Checksum != null && backupWorkItem.Target.Checksum.Length == FileSystem.HashLengthBytes)
					    || !CalculateChecksumFilesFilterMatches(backupWorkItem.Target))
						return null;
					return backupWorkItem.FileVariant.OriginalFileInfo;

				case CalculateChecksumMode.AllSourceChecksums:
				case CalculateChecksumMode.AllSourceAndLinkedChecksums:
					if (backupWorkItem.FileVariant.OriginalFileInfo == null
					    || backupWorkItem.FileVariant.OriginalFileInfo.HasError
					    || (backupWorkItem.Target.FileType != FileType.File &&
					        backupWorkItem.Target.FileType != FileType.Conflict))
						return null;
					// The filter is tested on the original file here. If it rejects the file,
					// AllSourceAndLinkedChecksums still hashes the file when the item's operation
					// equals the link operation.
					return CalculateChecksumFilesFilterMatches(backupWorkItem.FileVariant.OriginalFileInfo)
						? backupWorkItem.FileVariant.OriginalFileInfo
						: CalculateChecksumMode == CalculateChecksumMode.AllSourceAndLinkedChecksums &&
						  backupWorkItem.Operation == m_linkOperation
							? backupWorkItem.FileVariant.OriginalFileInfo
							: null;

				// Hashes the item's Source for link items only. Unlike the source modes, a null
				// original file info does not exclude the item.
				case CalculateChecksumMode.LinkedTargetChecksums:
					if ((backupWorkItem.FileVariant.OriginalFileInfo != null && backupWorkItem.FileVariant.OriginalFileInfo.HasError)
					    || backupWorkItem.Operation != m_linkOperation
					    || !CalculateChecksumFilesFilterMatches(backupWorkItem.Target))
						return null;
					return backupWorkItem.Source;

				// Hashes the target of every item that creates a regular or conflict target file,
				// whether or not it already has a checksum.
				case CalculateChecksumMode.AllTargetChecksums:
					if ((backupWorkItem.FileVariant.OriginalFileInfo != null && backupWorkItem.FileVariant.OriginalFileInfo.HasError)
					    || (backupWorkItem.Target.FileType != FileType.File && backupWorkItem.Target.FileType != FileType.Conflict)
					    || (!backupWorkItem.Operation.TargetFileCreating(false, false, true))
					    || !CalculateChecksumFilesFilterMatches(backupWorkItem.Target))
						return null;
					return backupWorkItem.Target;

				case CalculateChecksumMode.None:
					return null;
				default:
					// Any mode not listed throws.
					throw new ArgumentOutOfRangeException();
			}
		}

		#region Methods

		/// <summary>
		/// Work is counted in KiB as Length/1024, and a negative length counts as 0. For example, a
		/// 3 MiB file adds 3072.
		/// </summary>
		protected override void CalculateTotalWork(BackupWorkItem backupWorkItem)
		{
			switch (backupWorkItem.WorkItemState)
			{
				case BackupWorkItemState.Failed:
					// A failed item adds the negated amount, so a 3 MiB file subtracts 3072 from
					// the total.
					var theFileInfo = GetChecksumTargetFileInfo(backupWorkItem);
					if (theFileInfo != null)
						ProgressCalculator.AddTotalWork(TASK_ID_CALCULATE_FILE_CHECKSUM, theFileInfo.Length < 0 ? 0 : -theFileInfo.Length/1024);
					break;

				case BackupWorkItemState.Created:
				case BackupWorkItemState.PreBackupOperation:
					// In pre-backup mode the amount is added in each of the Created,
					// PreBackupOperation and BackupOperation states that an item is reported in.
					if (m_preBackup)
					{
						var fileInfo = GetChecksumTargetFileInfo(backupWorkItem);
						if (fileInfo != null)
							ProgressCalculator.AddTotalWork(TASK_ID_CALCULATE_FILE_CHECKSUM, fileInfo.Length < 0 ? 0 : fileInfo.Length/1024);
					}
					break;

				case BackupWorkItemState.BackupOperation:
					if (m_preBackup)
					{
						var fileInfo = GetChecksumTargetFileInfo(backupWorkItem);
						if (fileInfo != null)
							ProgressCalculator.AddTotalWork(TASK_ID_CALCULATE_FILE_CHECKSUM, fileInfo.Length < 0 ? 0 : fileInfo.Length/1024);
					}
					break;

				case BackupWorkItemState.PostBackupOperation:
					if (!m_preBackup)
					{
						var fileInfo = GetChecksumTargetFileInfo(backupWorkItem);
						if (fileInfo != null)
							ProgressCalculator.AddTotalWork(TASK_ID_CALCULATE_FILE_CHECKSUM, fileInfo.Length < 0 ? 0 : fileInfo.Length/1024);
					}
					break;
			}
		}

		protected override void InitializeWork()
		{
			// One second is typical for 50*1024 work units, which in KiB units is about 50 MiB per
			// second.
			ProgressCalculator.SetTypicalDurationForWork(TASK_ID_CALCULATE_FILE_CHECKSUM, TimeSpan.FromSeconds(1), 50*1024);
			m_copyFileOptions = CopyFileOptions.WriteIndexInformation;
			var isReadonlyDrive = true;

			// Source modes check the root volume of every base entry, and target modes check the
			// backup target directory. One writable volume, or one without volume information,
			// clears the flag. With no base entries the flag stays true.
			if (m_calculateChecksumMode == CalculateChecksumMode.AllSourceChecksums
			    || m_calculateChecksumMode == CalculateChecksumMode.AllSourceAndLinkedChecksums
			    || m_calculateChecksumMode == CalculateChecksumMode.MissingChecksums)
			{
				foreach (var baseEntry in WorkItemContainer.FileVariantStore.BaseEntries)
				{
					var volumeInformation = FileSystem.GetVolumeInformationFor(baseEntry.GetRootPath(0));
					if (volumeInformation == null || !volumeInformation.IsReadOnly) isReadonlyDrive = false;
				}
			}
			else
			{
				var volumeInformation = FileSystem.GetVolumeInformationFor(WorkItemContainer.BackupTarget.TargetDirectory);
				if (volumeInformation == null || !volumeInformation.IsReadOnly) isReadonlyDrive = false;
			}

			// The read-only option is passed on to every CalcChecksumForFile call in ProcessFile.
			if (isReadonlyDrive) m_copyFileOptions |= CopyFileOptions.FileIsOnReadOnlyMedia;
		}

		protected override void EnterDirectory(BackupWorkItem backupWorkItem)
		{
		}

		protected override void FinishDirectory(BackupWorkItem backupWorkItem)
		{
		}

		protected override void ProcessFile(BackupWorkItem backupWorkItem)
		{
			IWorkTask workTask = null;
			try
			{
				var targetFileInfo = GetChecksumTargetFileInfo(backupWorkItem);

				if (targetFileInfo != null)
				{
					// The task's work is recorded in KiB to match CalculateTotalWork, while its
					// Size is in bytes with negative lengths clamped to 0.
					workTask = ProgressCalculator.RecordTask(TASK_ID_CALCULATE_FILE_CHECKSUM,
						targetFileInfo.Length/1024);

					workTask.Size = targetFileInfo.Length < 0 ? 0 : targetFileInfo.Length;
					workTask.Set(backupWorkItem);
					// Shows the item's original path when the original file is hashed, and the
					// file info's own path otherwise.
					workTask.SetTargetPath((targetFileInfo == backupWorkItem.FileVariant.OriginalFileInfo)
						? backupWorkItem.OriginalPath
						: targetFileInfo.FilePath);

					byte[] checksum = null;

					// Looked up by the item's full name and the file length, so a different length
					// misses. A hit is removed, so each registered checksum is used once.
					checksum = m_checksumCache.RemoveChecksumFor(backupWorkItem.FullName, targetFileInfo.Length);

					if (checksum == null)
					{
						Logger.Message(BackupMessages.CalculateFileChecksum, @"{0}{1}",
							targetFileInfo.FilePath,
							(m_calculateChecksumMode == CalculateChecksumMode.MissingChecksums) ? " (Checksumme vergleichen)" : string.Empty);

						try
						{
							checksum = FileSystem.CalcChecksumForFile(targetFileInfo.FilePath,
								m_copyFileOptions, workTask.CreateProgressMonitor(-1));
						}
						catch (System.IO.FileNotFoundException)
						{
							// versuche shadow-copy dateipfad umzurechnen
							if (IO.ShadowCopyLocations.IsKnownShadowPath(targetFileInfo.FilePath))
							{
								checksum = FileSystem.CalcChecksumForFile(IO.ShadowCopyLocations.GetOriginPathForShadowPath(targetFileInfo.FilePath), m_copyFileOptions,
									workTask.CreateProgressMonitor(-1));
							}
							else
								throw;
						}

						// teile checksumme allen Links mit
						if (checksum != null)
						{
							// Only path names that sort after the current item are registered.
							// Later items for those paths then take the cached checksum instead of
							// reading the file again.
							foreach (var filename in WorkItemContainer.FileVariantStore.GetContainedPathNames(0, targetFileInfo.TargetPaths, false))
							{
								if (FileNameComparer.CompareFileNames(backupWorkItem.FullName, filename) < 0)
									m_checksumCache.RegisterChecksumFor(filename, targetFileInfo.Length, checksum);
							}
						}
					}

					switch (m_calculateChecksumMode)
					{
						case CalculateChecksumMode.None:
							break;

						case CalculateChecksumMode.MissingChecksums:
						case CalculateChecksumMode.AllSourceChecksums:
						case CalculateChecksumMode.AllSourceAndLinkedChecksums:
							backupWorkItem.Target.Checksum = checksum;
							// The source modes only select items with a non-null original file
							// info, so this assignment has a target.
							backupWorkItem.FileVariant.OriginalFileInfo.Checksum = checksum;
							break;

						case CalculateChecksumMode.LinkedTargetChecksums:
							backupWorkItem.Target.Checksum = checksum;
							// In link mode the checksum goes to both the link's source and its
							// target.
							backupWorkItem.Source.Checksum = checksum;
							break;

						case CalculateChecksumMode.AllTargetChecksums:
							backupWorkItem.Target.Checksum = checksum;
							break;
					}

					if (UpdateBackupWorkItem)
					{
						WorkItemContainer.BackupWorkItemCalculator.RecalculateBackupWorkItem(backupWorkItem);
					}

					workTask.Finish();
				}
			}
			catch
			{
				// Cancels only a task that was actually recorded; items that were skipped had
				// none.
				if(workTask!=null) workTask.Cancel();
				throw;
			}
		}

		protected override void FinishWork(bool failed)
		{
		}

		protected override void HandleError(Exception exception, BackupWorkItem workItem, string location = null)
		{
			// Selects the file again to name the hashed path in the error. The path is null when
			// the item was not a checksum candidate.
			ErrorProtocol.Add(ErrorSeverity.Normal, BackupException.CreateThrowed(nameof(BackupMessages.ErrorWhileCalcChecksum),
				workItem.FullName, exception, GetChecksumTargetFileInfo(workItem)?.FilePath));
		}

		#endregion
	} // class CalculateChecksumProcessor
} // namespace
