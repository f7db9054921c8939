/*
 * Deletes the backup sets that a run definition marks for deletion, on every backup target. Work
 * walks the targets, ExecuteForTarget walks each target's marked sets, and ExecuteForBackupSet
 * either deletes a set or merges its files into a later set. SerializeDeletion chooses sequential
 * loops or Parallel.ForEach at both levels, so the per-set methods may run concurrently and share
 * only the file system, the impersonator and the locked status info. Failures for a set are
 * written to ErrorProtocol and do not stop the other sets.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Win32;
using GardeNo.Worker;
using IFileAccessor=GardeNo.HardlinkBackup.Engine.FileIterator.FileIterator.IFileAccessor;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
	/// <summary>
	/// Implementierung eines Workers zum Löschen von Backup-Daten, welche über ein Fortschrittsmonitor überwacht und gesteuert werden können.
	/// </summary>
	public class DeleteBackupSetsWorker : AbstractWorker
	{
		private readonly FileSystem fileSystem;
		/// <summary>
		/// When non-null, DeleteBackupSet runs inside an impersonation and CreateContentIterator
		/// reads the disk through an impersonated accessor.
		/// </summary>
		private Impersonator impersonator;
		private bool serializeDeletion;

		#region Construction

		/// <summary>
		/// Initialisiert eine neue Instanz.
		/// </summary>
		/// <param name="backupRunDefinition">Hardlink-Backup-Definition mit den Zieldaten.</param>
		/// <param name="fileSystem">FileSystem object to access data.</param>
		public DeleteBackupSetsWorker( BackupRunDefinitionTO backupRunDefinition, FileSystem fileSystem )
		{
			ArgumentChecker.CheckNotNull( backupRunDefinition, "backupRunDefinition" );
			ArgumentChecker.CheckNotNull( fileSystem, "fileSystem" );

			SetBackupRunDefinition( backupRunDefinition );
			this.fileSystem = fileSystem;
			// False by default, so targets and the sets within a target are processed in parallel
			// unless a caller turns this on.
			SerializeDeletion = false;
		}

		#endregion

		/// <summary>
		/// Gibt das Impersonator-Objekt zurück oder legt dieses fest.
		/// </summary>
		/// <remarks>Befindet sich das SecurityObject außerhalb des aktuellen Kontextes, kann ein Impersonator-Objekt verwendet werden, um die Daten trotzdem abzurufen.</remarks>
		public Impersonator Impersonator
		{
			get { return impersonator; }
			set { impersonator = value; }
		}

		/// <summary>
		/// Gibt an, ob Löschvorgänge seriell abgearbeitet oder parallelisiert werden sollen oder legt dies fest.
		/// </summary>
		public bool SerializeDeletion
		{
			get { return serializeDeletion; }
			set { serializeDeletion = value; }
		}

		/// <summary>
		/// Gibt die Anzahl der zu löschenden Backup-Sets der angegebenen Hardlink-Backup-Definition zurück.
		/// </summary>
		/// <param name="backupRunDefinition">Definition der Hardlink-Backup-Daten.</param>
		/// <returns>Anzahl der zu löschenden Backup-Sets.</returns>
		public static Int32 CountBackupSetsToRemove( BackupRunDefinitionTO backupRunDefinition )
		{
			ArgumentChecker.CheckNotNull( backupRunDefinition, "backupRunDefinition" );

			// Counts every marked set, including those that ExecuteForBackupSet later merges
			// instead of deleting; for example, targets with 3 and 2 marked sets give 5.
			Int32 counter = 0;
			foreach ( BackupTargetTO target in backupRunDefinition.BackupTargets )
			{
				counter += target.MarkedBackupSetsForDeletion.Length;
			}
			return counter;
		}

		#region Properties

		/// <summary>
		/// Gibt die aktuellen Statusinformationen des Workers zurück.
		/// </summary>
		public DeleteBackupSetsStatusInfo DeleteBackupSetsStatus
		{
			get
			{
				// The cast relies on the status object being the one built by
				// CreateWorkerStatusInfo below.
				return (DeleteBackupSetsStatusInfo)WorkerStatusInfo;
			}
		}

		/// <summary>
		/// Returns a new worker specific status info object.
		/// </summary>
		/// <returns>
		/// Worker specific status info object.
		/// </returns>
		protected override WorkerStatusInfo CreateWorkerStatusInfo()
		{
			return new DeleteBackupSetsStatusInfo();
		}

		/// <summary>
		/// Gibt die Hardlink-Backup-Definition zurück.
		/// </summary>
		public BackupRunDefinitionTO BackupRunDefinition
		{
			get { return backupRunDefinition; }
		}

		private BackupRunDefinitionTO backupRunDefinition;

		private void SetBackupRunDefinition( BackupRunDefinitionTO backupRunDefinition )
		{
			this.backupRunDefinition = backupRunDefinition;
		}

		#endregion

		/// <summary>
		/// Is called before the <see cref="Work(IWorkerRunControl,IProgressMonitorTask)">Work-Method</see> is called.
		/// </summary>
		/// <param name="workerRunControl">Run control of the worker.</param>
		/// <param name="workingTask">Progress task to drive.</param>
		protected override void Initialize( IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask )
		{
		}

		/// <summary>
		/// Actual operation.
		/// </summary>
		/// <param name="workerRunControl">Run control of the worker.</param>
		/// <param name="workingTask">Progress task to drive.</param>
		/// <returns><code>true</code> if operation success, otherwise <code>false</code>.</returns>
		protected override Boolean Work( IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask )
		{
			Logger.Info( "***********Start deletion***********" );

			// One unit of work per target; each target reports its own sets through a child task
			// started in ExecuteForTarget.
			workingTask.TotalWork = this.BackupRunDefinition.BackupTargets.Count;

			if ( SerializeDeletion )
			{
				foreach ( BackupTargetTO target in this.BackupRunDefinition.BackupTargets )
				{
					ExecuteForTarget( target, workingTask );
				}
			}
			else
			{
				// Targets are processed concurrently here, so everything called from
				// ExecuteForTarget must tolerate parallel calls; Parallel.ForEach wraps anything
				// that escapes in an AggregateException.
				Parallel.ForEach( this.BackupRunDefinition.BackupTargets, ( target ) =>
				{
					ExecuteForTarget( target, workingTask );
				} );
			}

			// The result is true even when sets failed, because DeleteBackupSet and
			// MergeBackupSetIntoBackupSet record their errors in ErrorProtocol instead of
			// throwing.
			return true;
		}

		private void ExecuteForTarget( BackupTargetTO target, IProgressMonitorTask workingTask )
		{
			IProgressMonitorTask taskMonitor = workingTask.StartTaskParallel( "Executing target", 1, 1, "Target: {CurrentBackupSet}", target.TargetDirectory );

			BackupSetTO[] backupSets = target.MarkedBackupSetsForDeletion;
			// Each marked set counts as one unit of this target's progress.
			taskMonitor.TotalWork = backupSets.Length;
			taskMonitor.SubtaskWork = 1;

			if ( SerializeDeletion )
			{
				foreach ( BackupSetTO backupSet in backupSets )
				{
					ExecuteForBackupSet( backupSet, target, taskMonitor );
				}
			}
			else
			{
				Parallel.ForEach( backupSets, ( backupSet ) =>
				{
					ExecuteForBackupSet( backupSet, target, taskMonitor );
				} );
			}

			taskMonitor.Finish();
		}

		private void ExecuteForBackupSet( BackupSetTO backupSet, BackupTargetTO target, IProgressMonitorTask taskMonitor )
		{
			if ( backupSet.BackupStatus == BackupStatus.Modified )
			{
				// Candidates are Modified sets in ExistingBackupSets for which backupSet.CompareTo
				// returns a negative value, i.e. sets that sort after the one being removed.
				BackupSetTO[] backupSourceSets = target.ExistingBackupSets.Where( ( bs ) => backupSet.CompareTo( bs ) < 0 && bs.BackupStatus == BackupStatus.Modified ).ToArray();
				if ( backupSourceSets.Length < 1 )
				{
					// With no such later Modified set there is nothing to merge into, so the set
					// is removed outright.
					DeleteBackupSet( backupSet, taskMonitor );
				}
				else
				{
					MergeBackupSetIntoBackupSet( backupSet, backupSourceSets, taskMonitor );
				}
			}
			else
			{
				DeleteBackupSet( backupSet, taskMonitor );
			}
		}

		/// <summary>
		/// Delete file system structure of the given backup set.
		/// </summary>
		/// <param name="backupSet">Backup set to delete.</param>
		/// <param name="taskMonitor">Task monitor to report job progress.</param>
		private void DeleteBackupSet( BackupSetTO backupSet, IProgressMonitorTask taskMonitor )
		{
			IProgressMonitorTask targetMonitor = taskMonitor.StartTaskParallel( "Deleting backup set", 1, 100, "Target: {CurrentBackupSet}", backupSet.TargetDirectory );

			// With no impersonator the using variable is null, which C# allows, and the deletion
			// runs under the current identity.
			using ( Impersonator.Impersonation impersonation = Impersonator != null ? Impersonator.CreateImpersonation() : null )
			{
				Logger.Message( BackupMessages.DeleteBackupSet, "Deleting backup set '{0}'", backupSet.TargetDirectory );

				targetMonitor.SubtaskWork = 100;
				// Registers the directory in the shared status so a monitor can show it; the
				// finally block removes it again, even on failure.
				DeleteBackupSetsStatus.AddDeletingBackupSet( backupSet.TargetDirectory );
				try
				{
					try
					{
						IProgressMonitorTask modificationMonitor = null;
						FileIndexIterator trackedSource = null;
						try
						{
							// When an index exists, its entries are deleted one by one to report
							// detailed progress; directories are removed only when the iterator
							// leaves them, after their contents are gone.
							if ( FileIndexReader.HasFileIndex( backupSet.TargetDirectory, fileSystem ) )
							{
								modificationMonitor = targetMonitor.StartTaskParallel( "Deleting modification", 90, 100000 );
								modificationMonitor.SubtaskWork = 1;

								trackedSource = new FileIndexIterator( backupSet.TargetDirectory, fileSystem, false );
								while ( trackedSource.MoveNext() )
								{
									if ( trackedSource.IsDirectory )
									{
										if ( !trackedSource.IsEnteringDirectory )
										{
											// Junction entries pass true to DeleteDirectory while
											// ordinary directories pass false.
											if ( trackedSource.CurrentFileChangeInfo.FileType == FileChangeInfo.InfoFileType.Junction )
											{
												fileSystem.DeleteDirectory( trackedSource.CurrentDirectory, true, modificationMonitor );
											}
											else
											{
												fileSystem.DeleteDirectory( trackedSource.CurrentDirectory, false, modificationMonitor );
											}
										}
									}
									else
									{
										fileSystem.DeleteFile( trackedSource.CurrentFile, modificationMonitor );
									}
								}
								trackedSource.Close();
								modificationMonitor.Finish();
							}
						}
						catch
						{
							// Any failure in the index walk is swallowed here after cancelling and
							// closing, and the code falls through to the whole-directory deletion
							// below.
							if ( modificationMonitor != null ) { modificationMonitor.Cancel(); }
							if ( trackedSource != null ) { trackedSource.Close(); }
						}
						// Removes whatever is left of the set, including the index file and
						// anything the index walk did not reach.
						fileSystem.DeleteDirectory( backupSet.TargetDirectory, true, targetMonitor );
						targetMonitor.Finish();
					}
					catch ( AggregateException ex )
					{
						targetMonitor.Cancel();
						// Each inner exception becomes its own entry in ErrorProtocol, tagged with
						// the set's directory.
						foreach ( Exception inner in ex.InnerExceptions )
						{
							BackupException ae = new BackupException( "Deleting backup set", backupSet.TargetDirectory, null, backupSet.TargetDirectory, null, inner );
							ErrorProtocol.AddError( ae );
						}
					}
					catch ( Exception ex )
					{
						targetMonitor.Cancel();
						BackupException ae = new BackupException( "Deleting backup set", backupSet.TargetDirectory, null, backupSet.TargetDirectory, null, ex );
						ErrorProtocol.AddError( ae );
					}
				}
				finally
				{
					DeleteBackupSetsStatus.RemoveDeletingBackupSet( backupSet.TargetDirectory );
				}
			}
		}

		private void MergeBackupSetIntoBackupSet( BackupSetTO backupSet, BackupSetTO[] sourceSets, IProgressMonitorTask taskMonitor )
		{
			// The first matching set in ExistingBackupSets order receives the merged files.
			BackupSetTO sourceSet = sourceSets[ 0 ];
			IProgressMonitorTask backupMonitor = taskMonitor.StartTaskParallel( "Deleting backup set", 1, 1000, "Target: {CurrentBackupSet}", backupSet.TargetDirectory );
			backupMonitor.SubtaskWork = 1;
			try
			{
				// Walks the removed set's content, using its index when present.
				using ( FileIterator.IFileIterator contentIterator = CreateContentIterator( backupSet.TargetDirectory, true ) )
				{
					while ( contentIterator.MoveNext() )
					{
						if ( contentIterator.IsDirectory )
						{
							// Directories are removed on leaving them, and only if they still
							// exist, since an earlier recursive deletion may already have removed
							// them.
							if ( !contentIterator.IsEnteringDirectory && fileSystem.DirectoryExists( contentIterator.CurrentDirectory ) )
							{
								fileSystem.DeleteDirectory( contentIterator.CurrentDirectory, true, backupMonitor );
							}
						}
						else
						{
							if ( fileSystem.FileExists( contentIterator.CurrentFile ) )
							{
								String targetName = PathUtilities.CombinePaths( sourceSet.TargetDirectory, contentIterator.CurrentName );
								// A file whose relative name already exists in the receiving set
								// is dropped; otherwise it is moved there. For example, a\b.txt
								// present in both sets is deleted, while c.txt present only in the
								// removed set becomes sourceSet\c.txt.
								if ( fileSystem.FileExists( targetName ) )
								{
									fileSystem.DeleteFile( contentIterator.CurrentFile, backupMonitor );
								}
								else
								{
									fileSystem.MoveFile( contentIterator.CurrentFile, targetName, backupMonitor );
								}
							}
						}
					}
				}
				// Clears the remainder of the removed set once its files have been moved or
				// deleted.
				fileSystem.DeleteDirectory( backupSet.TargetDirectory, true, backupMonitor );

				// Compares the receiving set's index with its actual content and deletes
				// non-directory entries for which IsOrginalExisting is false.
				if ( FileIndexReader.HasFileIndex( sourceSet.TargetDirectory, fileSystem ) )
				{
					try
					{
						using ( FileVariantIterator contentIterator = new FileVariantIterator( new FileIndexIterator( sourceSet.TargetDirectory, fileSystem, false ), CreateContentIterator( sourceSet.TargetDirectory, false ) ) )
						{
							contentIterator.FileFilter = new RemoveFilter();
							while ( contentIterator.MoveNext() )
							{
								if ( !contentIterator.IsOrginalExisting && !contentIterator.IsDirectory )
								{
									String targetName = PathUtilities.CombinePaths( sourceSet.TargetDirectory, contentIterator.Current );
									fileSystem.DeleteFile( targetName, null );
								}
							}
						}
					}
					catch ( Exception cleanEx )
					{
						BackupException cleanBackupEx = new BackupException( "Deleting backup set", sourceSet.TargetDirectory, null, sourceSet.TargetDirectory, null, cleanEx );
						ErrorProtocol.AddError( cleanBackupEx );
					}
				}

				backupMonitor.Finish();
			}
			catch ( Exception ex )
			{
				// A failure cancels the monitor and records the error; files already moved stay in
				// the receiving set.
				backupMonitor.Cancel();
				BackupException backupEx = new BackupException( "Deleting backup set", backupSet.TargetDirectory, null, backupSet.TargetDirectory, null, ex );
				ErrorProtocol.AddError( backupEx );
			}
			finally
			{
				DeleteBackupSetsStatus.RemoveDeletingBackupSet( backupSet.TargetDirectory );
			}
		}

		private IFileIterator CreateContentIterator( String backupSetName, Boolean useIndex )
		{
			IFileIterator contentIterator;
			// Index-based iteration happens only when requested and when an index exists;
			// otherwise the disk is walked through an accessor that is impersonated when an
			// impersonator is set.
			if ( useIndex && FileIndexReader.HasFileIndex( backupSetName, fileSystem ) )
			{
				contentIterator = new FileIndexIterator( backupSetName, fileSystem, false );
			}
			else
			{
				IFileAccessor fileAccessor;
				if ( impersonator == null )
				{
					fileAccessor = new FileSystemFileAccessor( fileSystem );
				}
				else
				{
					fileAccessor = new ImpersonatedFileSystemFileAccessor( fileSystem, impersonator );
				}
				contentIterator = new FileIterator.FileIterator( backupSetName, String.Empty, fileAccessor );
				// Accepts only paths with more than one segment, so "index.hbi" (one segment) is
				// skipped and "docs\a.txt" (two) is kept; this also skips any other file at the
				// top level.
				contentIterator.FileAcceptor = ( String relativePath ) => PathUtilities.GetPathSegments( relativePath ).Length > 1; // ignore index
			}
			return contentIterator;
		}

		/// <summary>
		/// Is called after the <see cref="Work"/> method is called.
		/// </summary>
		/// <param name="workerRunControl">Run control of the worker.</param>
		/// <param name="workingTask">Progress task to drive.</param>
		/// <param name="failed">Indicates whether the work of this worker is failed.</param>
		protected override void Finalize( IWorkerRunControl workerRunControl, IProgressMonitorTask workingTask, Boolean failed )
		{
		}

		/// <summary>
		/// Keeps every directory and only those file entries whose actualPath is non-empty; used in
		/// the merge cleanup of the receiving set.
		/// </summary>
		private class RemoveFilter : IFileFilter
		{
			public Boolean FilterDirectory( String basePath, Int32 pathIndex, String actualPath )
			{
				return true;
			}

			public Boolean FilterFile( String basePath, Int32 pathIndex, String actualPath, String relativePath )
			{
				return !String.IsNullOrEmpty( actualPath );
			}
		}
	}
}
