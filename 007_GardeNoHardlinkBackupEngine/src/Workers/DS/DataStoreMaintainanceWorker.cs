/*
 * Brings a data store's index in line with its stored files and with existing backup sets.
 * Initialize opens the store and falls back to creating a new index when opening fails with a file
 * or I/O error. Work runs three steps in fixed order: CheckDataStore also triggers a rebuild when
 * the index reports no files but the root directory has entries, ReIntegrate rebuilds the index
 * from the files on disk and marks versions used by completed data store backup sets, and Link
 * moves completed hardlink, link script, mirror and move backup sets into the store and rewrites
 * them as data store sets. The step position and the enumerators are kept in fields and step tags,
 * so they survive a return from Work. Finalize chooses the close mode depending on whether the
 * store content may have changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.DS;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.Workers.Index;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfoFilter;
using GardeNo.Utilities;
using GardeNo.Worker;
using GardeNo.Worker.Progress;
using BackupDefinition = GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;

namespace GardeNo.HardlinkBackup.Engine.Workers.DS {
	public class DataStoreMaintainanceWorker : AbstractFileSystemWorker {

		private enum MaintainanceStep {
			CheckDataStore,
			ReIntegrate,
			Link
		}

		public static readonly string NAME_PREFIX = typeof(DataStoreMaintainanceWorker).Name;
		private readonly DataStore store;
		private DataStore.AutoCloseMode closeBehaviour;
		private bool reIntegrate = false;
		private bool hasLinkBackupSets = false;
		/// <summary>
		/// Main steps are visited in this order; each case calls Next to move on.
		/// </summary>
		private readonly ExecutionStep<MaintainanceStep> mainSteps = new ExecutionStep<MaintainanceStep>(MaintainanceStep.CheckDataStore, MaintainanceStep.ReIntegrate, MaintainanceStep.Link);
		/// <summary>
		/// Sub-step indices 0 to 3 are used by ReIntegrateFiles; any other index ends the sequence.
		/// </summary>
		private readonly ExecutionStep<int> reIntegrateSteps = new ExecutionStep<int>();
		private IEnumerable<IBackupSet> existingBackupSets = new IBackupSet[0];

		public DataStoreMaintainanceWorker(DataStore dataStore, FileSystem fileSystem) : base(string.Format("{0} [{1}]", NAME_PREFIX, ArgumentChecker.CheckNotNull(dataStore, "dataStore").RootDirectory), fileSystem) {
			ArgumentChecker.CheckNotNull(dataStore, "dataStore");
			store = dataStore;
			GetCalculator().RegisterWorkTaskOperationStatistics(base.WorkerStatus.OperationStatistics);
		}

		public DataStore DataStore {
			get { return store; }
		}

		public DataStore.AutoCloseMode DataStoreCloseBehaviour {
			get { return closeBehaviour; }
			set { closeBehaviour = value; }
		}

		public IEnumerable<IBackupSet> ExistingBackupSets {
			get { return existingBackupSets; }
			set {
				ArgumentChecker.CheckNotNull(value, "ExistingBackupSets");
				existingBackupSets = value;
			}
		}

		#region Work

		protected override IProgressCalculator CreateProgressCalculator() {
			return new HierarchicalProgressCalculator(this, 20) {
				TypicalDuration = TimeSpan.FromMinutes(1)
			};
		}

		private HierarchicalProgressCalculator GetCalculator() {
			return GetProgressCalculator<HierarchicalProgressCalculator>();
		}

		protected override void Initialize() {
			GetCalculator().TotalWork = 2;

			Logger.Info(w.kz(136427372), store.TargetDirectory);
			base.Initialize();
			// Cleared before OpenStore, which may set it again when the index cannot be opened.
			reIntegrate = false;
			OpenStore();
			store.RegisterShreddedFileDeleteHandler();

			GetCalculator().AddTotalWork(store.Info.FileVersionCount + store.Info.FileAliasCount);
			mainSteps.Reset();
			// Clearing the Link step's enumerator tag makes a new run build a fresh list of backup
			// sets.
			mainSteps.SetTag<IEnumerator<IBackupSet>>(null);
			reIntegrateSteps.Reset();
		}

		/// <summary>
		/// On a FileNotFoundException or IOException during a normal open, it sets reIntegrate and
		/// calls itself once to create a new index; if that creation fails too, the error is
		/// thrown, so the recursion is at most one level deep. An IllegalStateException is always
		/// thrown.
		/// </summary>
		private void OpenStore() {
			try {
				if(reIntegrate) {
					store.CreateNew();
				} else {
					store.Open();
				}
			} catch(IllegalStateException e) {
				CheckErrorOnStopRequested(e);
				throw BackupException.Create(w.kz(136426163), store.TargetDirectory, store.RootDirectory, null, e);
			} catch(global::System.IO.FileNotFoundException e) {
				CheckErrorOnStopRequested(e);
				if(reIntegrate) {
					throw BackupException.Create(w.kz(136426320), store.TargetDirectory, store.IndexFilePath, null, e);
				} else {
					reIntegrate = true;
					OpenStore();
				}
			} catch(IOException e) {
				CheckErrorOnStopRequested(e);
				if(reIntegrate) {
					throw BackupException.Create(w.kz(136426351), store.TargetDirectory, store.IndexFilePath, null, e);
				} else {
					reIntegrate = true;
					OpenStore();
				}
			}
		}

		protected override bool Work() {
			while(!mainSteps.Finished) {
				if(CheckIsStopRequested()) {
					return false;
				}
				MaintainanceStep step = mainSteps.Step;
				switch(step) {
					case MaintainanceStep.CheckDataStore: {

							// An index with no files while the root directory holds entries means
							// the index must be rebuilt from disk, for example after the index
							// file was created anew.
							if(!reIntegrate && store.Info.FileCount <= 0) {
								reIntegrate = store.FileAccess.ListEntries(store.RootDirectory).Any();
							}
							mainSteps.Next();
							break;
						}
					case MaintainanceStep.ReIntegrate: {
							Logger.Info(w.kz(136427290));
							if(reIntegrate) {
								if(!ReIntegrateFiles()) {
									return false;
								}
							}
							mainSteps.Next();
							break;
						}
					case MaintainanceStep.Link: {
							// The enumerator is created only on the first pass and stored as tag
							// 0, so a later pass continues the same enumeration instead of
							// starting over.
							IEnumerator<IBackupSet> iterator = mainSteps.GetTag<IEnumerator<IBackupSet>>(0);
							if(iterator == null) {
								List<IBackupSet> keepSets = existingBackupSets.Where(e => (e.BackupMode == BackupDefinition.BackupMode.Hardlink || e.BackupMode == BackupDefinition.BackupMode.LinkScript || e.BackupMode == BackupDefinition.BackupMode.Mirror || e.BackupMode == BackupDefinition.BackupMode.Move) &&
									e.BackupStatus == BackupStatus.Completed).ToList();
								// Also read by Finalize to tell whether the store may have
								// changed.
								hasLinkBackupSets = keepSets.Count > 0;
								iterator = keepSets.GetEnumerator();
								mainSteps.SetTag(iterator);
							}
							if(hasLinkBackupSets) {
								if(!LinkBackupSets(iterator)) {
									return false;
								}
							}
							mainSteps.Next();
							break;
						}
				}
			}
			return true;
		}

		private bool ReIntegrateFiles() {
			// Root length plus one for the separator; a root of 8 characters gives 9.
			int prefixLength = store.RootDirectory.Length + 1;
			while(!reIntegrateSteps.Finished) {
				if(CheckIsStopRequested()) {
					return false;
				}
				int step = reIntegrateSteps.StepIndex;
				switch(step) {
					case 0: {
							IFileIterator iterator = new FileIterator.FileIterator(store.RootDirectory, null, FileSystem);
							IncludeExcludeFileInfoFilter infoFilter = new IncludeExcludeFileInfoFilter();
							// The stored files are walked from the root with one directory
							// wildcard excluded.
							infoFilter.AddExclude(FilePathFileInfoFilter.CreateDirectoryWildcardFilter(w.kz(136427327)));
							iterator.FileInfoFilter = infoFilter;
							reIntegrateSteps.SetTag(iterator).Next();
							break;
						}
					case 1: {
							IFileIterator iterator = reIntegrateSteps.GetTag<IFileIterator>();
							while(iterator.MoveNext()) {
								if(iterator.Current.IsDirectory) {
									// Entering a directory opens a child progress level sized by
									// its files plus subdirectories; leaving it closes the level
									// and counts one unit in the parent.
									if(iterator.Current.IsEntering) {
										GetCalculator().LevelDown();
										GetCalculator().TotalWork = iterator.CurrentDirectoryFileCount + iterator.CurrentSubDirectoryCount;
									} else {
										GetCalculator().LevelUp(0);
										GetCalculator().Worked(1);
									}
								} else if(iterator.Current.IsFile && iterator.Current.DirectoryDepth > 1) {
									String directory = iterator.Current.Directory.Substring(prefixLength);
									FileVersion reIntegratedFileVersion = store.ReIntegrateFile(iterator.Current.Path);
									Logger.Message(BackupMessages.ProcessLinkFile, w.kz(136427468), reIntegratedFileVersion.FullName, reIntegratedFileVersion.VersionTimeAsString);
								}
								if(CheckIsStopRequested()) {
									return false;
								}
							}
							iterator.Dispose();
							reIntegrateSteps.Next();
							break;
						}
					case 2: {
							// Only completed backup sets in data store mode are used to mark which
							// versions are in use.
							IEnumerator<IBackupSet> iterator = (from e in existingBackupSets
																where e.BackupMode == BackupDefinition.BackupMode.DataStore && e.BackupStatus == BackupStatus.Completed
																select e).GetEnumerator();
							reIntegrateSteps.SetTag(iterator).Next();
							break;
						}
					case 3: {
							IEnumerator<IBackupSet> iterator = reIntegrateSteps.GetTag<IEnumerator<IBackupSet>>();
							while(iterator.MoveNext()) {
								IBackupSet backupSet = iterator.Current;
								if(backupSet.BackupSummary != null && backupSet.BackupSummary.OperationStatistics != null) {
									// Each set's recorded ScanOperation count is added to the
									// total work, so progress grows with every set that is
									// processed.
									GetCalculator().TotalWork += (long)backupSet.BackupSummary.OperationStatistics.GetCount<ScanOperation>(default(ScanOperation));
								}
								Logger.Info(w.kz(136427405), backupSet.TargetDirectory);
								String cachePath;
								BackupSetFiles backupSetFiles = new BackupSetFiles(backupSet, store.FileAccess, FileSystem) {
									CheckExistence = false,
									Logger = Logger,
									WorkTaskRecorder = GetCalculator()
								};
								IFileIterator fileIterator = backupSetFiles.GetFileIterator(store.CacheDirectory, out cachePath);
								try {
									while(fileIterator.MoveNext()) {
										if(fileIterator.Current.IsFile) {
											// A version is matched by name, modification time,
											// length and checksum; files with no match are skipped
											// in this step.
											FileVersion fileVersion = store.FindFileVersion(fileIterator.Current.Name, fileIterator.Current.FileInfo.Attributes.ModificationTime, fileIterator.Current.FileInfo.Length, fileIterator.Current.FileInfo.Checksum);
											if(fileVersion != null) {
												store.UseFileVersion(fileVersion, backupSet.Id);
												Logger.Message(BackupMessages.ProcessLinkFile, w.kz(136426560), fileVersion.FullName, fileVersion.VersionTimeAsString, backupSet.TargetDirectory);
											}
										}
										GetCalculator().Worked(1);
									}
								} catch(global::System.Exception e) {
									HandleError(BackupException.Create(w.kz(136426617), backupSet.TargetDirectory, cachePath, null, e), w.kz(136426520), null);
									Logger.Warn(w.kz(136426549), backupSet.TargetDirectory);
								} finally {
									if(fileIterator != null) {
										fileIterator.Dispose();
									}
								}
								if(CheckIsStopRequested()) {
									return false;
								}
							}
							reIntegrateSteps.Next();
							break;
						}
					default:
						reIntegrateSteps.Last();
						break;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns false only on a stop request; per-file and per-set failures are recorded through
		/// HandleError and processing continues.
		/// </summary>
		private bool LinkBackupSets(IEnumerator<IBackupSet> e) {
			while(e.MoveNext()) {
				IBackupSet backupSet = e.Current;
				if(backupSet.BackupSummary != null && backupSet.BackupSummary.OperationStatistics != null) {
					GetCalculator().TotalWork += (long)backupSet.BackupSummary.OperationStatistics.GetCount<ScanOperation>(default(ScanOperation));
				}
				try {
					Logger.Info(w.kz(136427405), backupSet.TargetDirectory);
					BackupSetFiles backupSetFiles = new BackupSetFiles(backupSet, store.FileAccess, FileSystem) {
						CheckExistence = false,
						Logger = Logger,
						WorkTaskRecorder = GetCalculator()
					};
					// A set without an id gets a new Guid, which is used both for the store
					// records and for the rewritten set.
					Guid linkBackupSetId = (backupSet.Id.Equals(Guid.Empty) ? Guid.NewGuid() : backupSet.Id);
					String cachePath;
					IFileIterator iterator = backupSetFiles.GetFileIterator(store.CacheDirectory, out cachePath);
					try {
						try {
							while(iterator.MoveNext()) {
								if(iterator.Current.IsFile) {
									FileVersion fileVersion = null;
									try {
										fileVersion = store.FindFileVersion(iterator.Current.Name, iterator.Current.FileInfo.Attributes.ModificationTime, iterator.Current.FileInfo.Length, iterator.Current.FileInfo.Checksum);
										// Files not yet in the store are added as links to the
										// backup set's file; existing versions are only marked as
										// used by this set.
										if(fileVersion == null) {
											Logger.Message(BackupMessages.ProcessLinkFile, w.kz(136425661), iterator.Current.Name, GardeNo.Utilities.ByteUnitConverter.ConvertByteToByteUnitString(iterator.Current.FileInfo.Length), iterator.Current.FileInfo.FilePath);
											fileVersion = store.StoreLinkToFileVersion(iterator.Current.Path, iterator.Current.Name, iterator.Current.FileInfo.Checksum, linkBackupSetId);
										} else {
											store.UseFileVersion(fileVersion, linkBackupSetId);
											Logger.Message(BackupMessages.ProcessLinkFile, w.kz(136426560), fileVersion.FullName, fileVersion.VersionTimeAsString, backupSet.TargetDirectory);
										}
									} catch(global::System.Exception ex) {
										String fileName = fileVersion != null ? fileVersion.FullName : iterator.Current.Name;
										HandleError(BackupException.Create(w.kz(136425874), fileName, iterator.Current.Path, fileName, ex), null, null);
									}
								} else {
									GetCalculator().Worked(1);
								}
							}
							// The rewritten set keeps the original metadata but switches to data
							// store mode; it is written only after every file has been processed,
							// so an exception in the loop leaves the original set unchanged.
							BackupSetHbsTO modifiedBackupSet = new BackupSetHbsTO {
								Id = linkBackupSetId,
								BackupMode = BackupDefinition.BackupMode.DataStore,
								BackupDate = backupSet.BackupDate,
								BackupName = backupSet.BackupName,
								BackupStatus = backupSet.BackupStatus,
								BackupDefinition = backupSet.BackupDefinition,
								BackupSummary = backupSet.BackupSummary,
								ManagingMode = backupSet.ManagingMode
							};
							if(backupSet is BackupSetTO) {
								// Only the log file's name is kept, not its path.
								modifiedBackupSet.LogFile = PathUtilities.GetFileName(((BackupSetTO)backupSet).LogFile, true);
							}

							// Write new backup set
							modifiedBackupSet.Write(backupSet.TargetDirectory, FileSystem, true);
						} catch(global::System.Exception ex) {
							HandleError(BackupException.Create(w.kz(136426617), backupSet.TargetDirectory, cachePath, null, ex), w.kz(136426520), null);
							Logger.Warn(w.kz(136426549), backupSet.TargetDirectory);
						}
					} finally {
						if(iterator != null) {
							iterator.Dispose();
						}
					}
				} catch(global::System.Exception ex) {
					HandleError(BackupException.Create(w.kz(136426617), backupSet.TargetDirectory, null, null, ex), w.kz(136426520), null);
					Logger.Warn(w.kz(136426709), backupSet.TargetDirectory);
				}
				if(CheckIsStopRequested()) {
					return false;
				}
			}
			return true;
		}

		protected override void Finalize(bool failed) {
			base.Finalize(failed);
			// storeChanged is true when the store content may have changed.
			bool storeChanged = reIntegrate || hasLinkBackupSets;
			// For example, UploadAndLeaveOpen with no reintegration and no linked sets becomes
			// LeaveOpen; every other mode is used as set.
			DataStore.AutoCloseMode autoCloseMode = (closeBehaviour == DataStore.AutoCloseMode.UploadAndLeaveOpen && !storeChanged ? DataStore.AutoCloseMode.LeaveOpen : closeBehaviour);
			store.AutoClose(autoCloseMode);
			// The non-short-circuit & gives the same result here, since both operands are plain
			// booleans.
			if(!failed & storeChanged) {
				if(ErrorProtocol.ErrorCount > 0) {
					Logger.Info(w.kz(136426677), store.TargetDirectory);
				} else {
					Logger.Info(w.kz(136426738), store.TargetDirectory);
				}
			}
		}

		#endregion

	}
}
