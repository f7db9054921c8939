/*
 * Splits a file into blocks stored as checksum-named shred files, and rebuilds a file from them.
 * When shredding a plain stream, BlockReadFile calls AddFileShred for each block. That method
 * hashes the block and looks its checksum up among this file's shreds and in the other shredded
 * files given. It inserts the block into the ShreddedFile, then writes it, hardlinks an existing
 * copy or only checks a duplicate, depending on the shred origin. Shredding from another shredded
 * file follows the same path per source shred; shared shreds are handled asynchronously in an
 * AsyncExecutionScope. Rebuilding runs the other way: BlockWriteFile pulls shreds through
 * GetFileShred and the whole-file checksum is compared. The ShreddedFile and the callback field
 * are state shared by these concurrent block operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.Workers;
using GardeNo.IO;
using GardeNo.IO.FileAccess;
using GardeNo.Progress;
using GardeNo.Threading;
using GardeNo.Utilities;
using GardeNo.Win32;
using CopyResult = GardeNo.IO.FileAccess.CopyResult;


namespace GardeNo.HardlinkBackup.Engine.FileShreds
{
	internal sealed class ShreddedFileProcess
	{
		/// <summary>
		/// Used to read the source file, to open the rebuilt target and to create checksum hash
		/// algorithms.
		/// </summary>
		readonly IFileAccessInfoWrite		FileAccessInfoWrite;
		/// <summary>
		/// Used for the shred files themselves and for persisting the description; it defaults to
		/// FileAccessInfoWrite.
		/// </summary>
		readonly IFileAccessBasic			FileAccessBasic;
		readonly ShreddedFile				shreddedFile;
		/// <summary>
		/// Other shredded files searched for a shred with the same checksum and length before a new
		/// shred file is written; null entries are dropped in the constructor.
		/// </summary>
		readonly IShreddedFile[]			innerIndirectShreddedFiles;
		/// <summary>
		/// When true, WriteShred reads each written shred back and byte-compares it; when false,
		/// WriteShred returns true without rereading.
		/// </summary>
		bool								ignoreVersionShredFileNameComputation		= false;
		/// <summary>
		/// Set for version 1.1 sources; makes shared shreds load and byte-compare their data before
		/// being hardlinked.
		/// </summary>
		bool								overrideVersionShredFileNameComputation		= false;
		/// <summary>
		/// When true, AddFileShred byte-compares each duplicate block against the existing shred
		/// file instead of only checking that the file exists.
		/// </summary>
		bool								verifyHardlinks								= false;

		/// <summary>
		/// Multicast callback; it is only changed through the compare-exchange loops below, because
		/// blocks may be processed on several threads.
		/// </summary>
		ShreddedFileHelper.ShredOperationDelegate							shredOperationDelegate;


		/// <summary>
		/// Creates a fresh ShreddedFile from the path and access identifier, so processing starts
		/// from an empty description.
		/// </summary>
		public ShreddedFileProcess(
			string										shreddedFilePath,
			string										accessIdentifier							= null,
			IFileAccessInfoWrite						fileAccessInfoWrite							= null,
			IFileAccessBasic							fileAccessBasic								= null,
			params IShreddedFile[]						innerIndirectShreddedFiles
			)
			:
			this(new ShreddedFile(shreddedFilePath, accessIdentifier), fileAccessInfoWrite, fileAccessBasic, innerIndirectShreddedFiles)
		{ }


		public ShreddedFileProcess(
			ShreddedFile								shreddedFile,
			IFileAccessInfoWrite						fileAccessInfoWrite							= null,
			IFileAccessBasic							fileAccessBasic								= null,
			params IShreddedFile[]						innerIndirectShreddedFiles
			)
		{
			ArgumentChecker.CheckNotNull(shreddedFile, "shreddedFile");
			ArgumentChecker.CheckNotNull(innerIndirectShreddedFiles, "indirectShreddedFiles");

			this.FileAccessInfoWrite													= fileAccessInfoWrite	?? FileSystem.Instance;
			// When no basic access is given, it falls back to the info-write access (FileSystem.Instance by default).
			this.FileAccessBasic														= fileAccessBasic		?? this.FileAccessInfoWrite;

			this.shreddedFile															= shreddedFile;
			if (innerIndirectShreddedFiles == null) {
				this.innerIndirectShreddedFiles											= new IShreddedFile[] { };
			} else {
				this.innerIndirectShreddedFiles											= innerIndirectShreddedFiles.Where(ssf => (ssf != null)).ToArray();
			}
		}


		/// <summary>
		/// Lock-free add: CompareExchange returns the field value it found, and the loop repeats
		/// until that equals the value the combination was built from, so an add racing with
		/// another add or remove is not lost.
		/// </summary>
		public void AddShredOperationCallback(ShreddedFileHelper.ShredOperationDelegate shredOperationDelegate)
		{
			ShreddedFileHelper.ShredOperationDelegate										expected;
			ShreddedFileHelper.ShredOperationDelegate										result					= this.shredOperationDelegate;

			do {
				expected																					= result;
				ShreddedFileHelper.ShredOperationDelegate									value					= (ShreddedFileHelper.ShredOperationDelegate)Delegate.Combine(expected, shredOperationDelegate);
				result																						= Interlocked.CompareExchange(ref this.shredOperationDelegate, value, expected);
			} while (result != expected);
		}


		/// <summary>
		/// Same compare-exchange loop as the add; removing a delegate that is not in the list
		/// leaves the list as it was.
		/// </summary>
		public void RemoveShredOperationCallback(ShreddedFileHelper.ShredOperationDelegate shredOperationDelegate)
		{
			ShreddedFileHelper.ShredOperationDelegate										expected;
			ShreddedFileHelper.ShredOperationDelegate										result					= this.shredOperationDelegate;

			do {
				expected																					= result;
				ShreddedFileHelper.ShredOperationDelegate									value					= (ShreddedFileHelper.ShredOperationDelegate)Delegate.Remove(expected, shredOperationDelegate);
				result																						= Interlocked.CompareExchange(ref this.shredOperationDelegate, value, expected);
			} while (result != expected);
		}


		/// <summary>
		/// Both branches yield SHA-256, so shred checksums match whichever class is used; a new
		/// instance per call keeps parallel block hashing from sharing one hash state.
		/// </summary>
		public static HashAlgorithm CreateHashAlgorithm()
		{
			if (OSUtilities.IsOSAtLeastVista()) {
				return new SHA256CryptoServiceProvider();
			} else {
				return new SHA256Managed();
			}
		}


		public ShreddedFile ShreddedFile
		{
			get { return this.shreddedFile; }
		}


		public bool GetIgnoreVersionShredFileNameComputation()
		{
			return ignoreVersionShredFileNameComputation;
		}


		public void SetIgnoreVersionShredFileNameComputation(bool value)
		{
			ignoreVersionShredFileNameComputation	= value;
		}


		public bool GetOverrideVersionShredFileNameComputation()
		{
			return overrideVersionShredFileNameComputation;
		}


		public void SetOverrideVersionShredFileNameComputation(bool value)
		{
			overrideVersionShredFileNameComputation	= value;
		}


		public bool GetVerifyHardlinks()
		{
			return verifyHardlinks;
		}


		public void SetVerifyHardlinks(bool value)
		{
			verifyHardlinks	= value;
		}


		/// <summary>
		/// Overwrites or creates the target with FileMode.Create, fills it from the shreds, and
		/// then restores attributes, times and security from the description.
		/// </summary>
		public IEnumerable<Exception> RebuildFileTo(string filePath, CopyFileOptions copyFileOptions, IProgressMonitor progressMonitor)
		{
			if (filePath == null) {
				filePath = shreddedFile.FilePath;
			}

			// The decompressed file is verified, written in parallel and gets file times similar to those of the original file.
			copyFileOptions	|= CopyFileOptions.Verify | CopyFileOptions.EnsureFileTimes | CopyFileOptions.Parallel;

			FileAccessBasicExtension.EnsureDirectoryExists(this.FileAccessInfoWrite, filePath.GetParentPath(false));
			// Dummy info containing the critical info we need to set
			IFileSystemEntryInfo	fsei					= new FileSystemEntryInfo(filePath, false, null, shreddedFile.FileAttributes.Attributes, shreddedFile.Length, null, shreddedFile.FileAttributes.CreationTime, shreddedFile.FileAttributes.ModificationTime, shreddedFile.FileAttributes.AccessTime, shreddedFile.FileAttributes.SecurityDescription, false, false, false, new Exception[] { });
			this.RebuildFileTo(this.FileAccessInfoWrite.Open(filePath, FileMode.Create, System.IO.FileAccess.Write, FileShare.None, CopyFileOptions.None), filePath, copyFileOptions, progressMonitor);

			try {
				// Attributes are applied only after the content is written, so the writes do not
				// alter the restored times; under LowestPriviledges an access failure is returned
				// instead of thrown, leaving the content rebuilt but the attributes unapplied.
				FileAccessInfoWrite.ApplyFileAttributes(filePath, fsei, true, true, true, true, true);
			} catch (UnauthorizedAccessException e) when (copyFileOptions.Includes(CopyFileOptions.LowestPriviledges)) {
				return new Exception[] { e };
			}

			return new Exception[0];
		}


		public void RebuildFileTo(Stream outputStream, string filePath, CopyFileOptions copyFileOptions, IProgressMonitor progressMonitor)
		{
			if (filePath == null) {
				filePath = shreddedFile.FilePath;
			}

			// BlockWriteFile asks GetFileShred for shreds by increasing index and stops at the
			// null it returns past the last shred; with Verify set, a hash of the written data
			// comes back in the result.
			CopyResult		copyResult	= outputStream.BlockWriteFile(filePath, GetFileShred, shreddedFile.Length, copyFileOptions.Includes(CopyFileOptions.Verify) ? FileAccessInfoWrite.CreateChecksumHashAlgorithm() : null, copyFileOptions.Includes(CopyFileOptions.Parallel), progressMonitor);

			// A mismatch throws after the data has already been written, so the target may hold
			// the faulty content.
			if (!shreddedFile.ChecksumAsString.Equals(ShreddedFile.ChecksumToString(copyResult.Checksum))) {
				throw new Exception(string.Format("Checksum of decompressed file '{0}' is not equal to original one of '{1}'!", shreddedFile.ShreddedFilePath, filePath));
			}
		}


		public void ShredFile(string filePath, CopyFileOptions copyFileOptions, bool write, IProgressMonitor progressMonitor)
		{
			ArgumentChecker.CheckNotNull(filePath, "filePath");

			// Verify and EnsureFileTimes are forced whatever the caller passed.
			copyFileOptions			|= CopyFileOptions.Verify | CopyFileOptions.EnsureFileTimes;

			IFileSystemEntryInfo	fsei					= FileAccessInfoWrite.GetFileSystemEntryInfo(filePath, true);
			ShreddedFile.GetIdealBlockSizeFor(fsei.FileSize);

			// Opened with FileShare.Read so the content cannot change while it is read, and with
			// Asynchronous removed from the options.
			using (Stream stream = FileAccessInfoWrite.OpenRead(filePath, FileShare.Read, copyFileOptions.Remove(CopyFileOptions.Asynchronous), -1)) {
				CreateFrom(stream, fsei, copyFileOptions, progressMonitor);
			}

			// Only with write set are the description and its restore batch persisted; otherwise
			// the result lives only in the ShreddedFile object.
			if (write) {
				this.shreddedFile.Write(this.FileAccessBasic);
				this.shreddedFile.WriteRestoreBat(this.FileAccessBasic);
			}
		}


		/// <summary>
		/// Clear resets the shred list for the block size chosen from the file length;
		/// BlockReadFile then calls AddFileShred per block, possibly in parallel. The whole-file
		/// checksum and attributes are stored only after every block was handled.
		/// </summary>
		public void CreateFrom(Stream stream, IFileSystemEntryInfo fsei, CopyFileOptions copyFileOptions, IProgressMonitor progressMonitor)
		{
			ArgumentChecker.CheckNotNull(stream, "stream");

			int						blockLength				= ShreddedFile.GetIdealBlockSizeFor(fsei.FileSize);

			shreddedFile.Clear(blockLength);
			CopyResult				copyResult					= stream.BlockReadFile(fsei.FilePath, shreddedFile.BlockLength, AddFileShred, FileAccessInfoWrite.CreateChecksumHashAlgorithm(), AsyncExecutionScope.GetMaxDegreeOfParallelism(-1), progressMonitor);

			shreddedFile.FileAttributesWritable.SetData(fsei.Attributes, fsei.CreationTime, fsei.ModificationTime, fsei.AccessTime, fsei.FileSystemSecurity);
			shreddedFile.Checksum	= copyResult.Checksum;
		}


		/// <summary>
		/// Re-shreds using the source's block length, so each target shred has the same boundaries
		/// and checksum as the corresponding source shred, and no block is hashed again.
		/// </summary>
		public void ShredFile(IShreddedFile source, CopyFileOptions copyFileOptions, bool write, IInnerFilesFilter innerFilesFilter, IProgressMonitor progressMonitor)
		{
			ArgumentChecker.CheckNotNull(source, "source");

			// Once set for a version 1.1 source, the override flag stays set for every later call
			// on this object.
			if (source.Version.Equals(ShreddedFile.VERSION_1_1)) {
				overrideVersionShredFileNameComputation	= true;
			}
			if (progressMonitor == null) {
				progressMonitor				= new DefaultProgressMonitor();
			}

			IProgressMonitorTask				multipleProgressMonitor	= progressMonitor.StartTask("Decompress-compress", source.Length, "CreateFro", source.FilePath.GetShortPath(), "CreateFrom", source.FilePath.GetFileName(true));

			int									blockLength				= source.BlockLength;
			shreddedFile.Clear(blockLength);

			AsyncExecutionScope					asyncExecutionScope		= new AsyncExecutionScope();
			try {
				// Each source shred is looked up first among this file's own shreds, then in the
				// other shredded files, then among hardlinks of the source shred file chosen by
				// innerFilesFilter.
				for (int fileShredIndex = 0; fileShredIndex < source.ShredsCount; fileShredIndex++) {
					FileShred						sourceShred							= source.GetFileShred(fileShredIndex);
					multipleProgressMonitor.SubtaskWork		= sourceShred.Length;

					IProgressMonitorTask				progressTask			= multipleProgressMonitor.StartTask(ShreddedFileHelper.PROGRESS_TASK_NAME, sourceShred.Length + 10, ShreddedFileHelper.PROGRESS_TASK_ORIGIN, fileShredIndex, ShreddedFileHelper.PROGRESS_TASK_SHREDORIGIN, ShredOrigin.Single, ShreddedFileHelper.PROGRESS_TASK_CHECKSUM, sourceShred.Checksum);
					try {
						string								shredFileName			= shreddedFile.GetShredFileName(sourceShred.Checksum);
						string								sourceShredFilePath		= source.GetShredFileName(sourceShred.Checksum);

						string								shreddedFilePath					= null;

						int[]								fileIndices;

						bool								foundInternally			= false;

						fileIndices				= shreddedFile.GetFileShredIndices(sourceShred.Checksum);
						if (fileIndices.Length != 0) {
							progressTask["fileShredIndex"]													= (fileIndices.Length != 0) ? fileIndices[0] : fileShredIndex;
						} else {
							foreach (IShreddedFile innerIndirectShreddedFile in innerIndirectShreddedFiles) {
								if (innerIndirectShreddedFile.GetFileShred(out fileIndices, sourceShred.Checksum, sourceShred.Length) != null) {
									sourceShredFilePath = innerIndirectShreddedFile.GetShredFileName(sourceShred.Checksum);
									shreddedFilePath	= innerIndirectShreddedFile.FilePath;
									foundInternally		= true;

									break;
								}
							}

							if (!foundInternally && (innerFilesFilter != null)) {
								IFileAccessHardlink					hardlinkFileAccess					= FileAccessBasic.ElevateTo<IFileAccessHardlink>();
								// Only hardlink paths that are valid shred file paths are kept;
								// the first of them that still exists becomes the source of the
								// shred.
								string[]							allMaybeIndirectShreddedFiles		= Enumerable.ToArray(innerFilesFilter.GetInnerTargetFilePaths(shredFileName, hardlinkFileAccess.GetHardlinks(sourceShredFilePath)).Where(path => ShreddedFile.IsValidShredFilePath(path)));
								if (allMaybeIndirectShreddedFiles.Length != 0) {
									int									indexOfFirstExisting				= 0;
									while ((indexOfFirstExisting < allMaybeIndirectShreddedFiles.Length) && !FileAccessBasic.FileExists(allMaybeIndirectShreddedFiles[indexOfFirstExisting])) { ++indexOfFirstExisting; }
									if (indexOfFirstExisting < allMaybeIndirectShreddedFiles.Length) {
										sourceShredFilePath								= allMaybeIndirectShreddedFiles[indexOfFirstExisting];
										shreddedFilePath								= ShreddedFile.GetShreddedFileNameForShredFile(sourceShredFilePath);
										foundInternally									= true;
									}
								}
							}
						}

						if (foundInternally) {
							progressTask["fileShredAt"]													= shreddedFilePath;
							progressTask["sourceShredFilePath"]											= sourceShredFilePath;
							progressTask["fileShredIndex"]												= (fileIndices != null && fileIndices.Length != 0) ? fileIndices[0] : fileShredIndex;
						}

						// InsertShred decides the origin from the shreds already inserted and from
						// whether the shred was found in another file.
						FileShred							fileShred			= shreddedFile.InsertShred(fileShredIndex, sourceShred.Checksum, sourceShred.Length, foundInternally);
						ShredOrigin							shredOrigin			= fileShred.Origin;

						progressTask[ShreddedFileHelper.PROGRESS_TASK_SHREDORIGIN]						= shredOrigin;
						progressTask[ShreddedFileHelper.PROGRESS_TASK_SHREDFILENAME]					= shredFileName;

						progressTask.Worked(10);

						// A shred found elsewhere whose file already sits at the target shred name
						// needs no copy and no link.
						if (foundInternally && shredFileName.Equals(sourceShredFilePath)) {
							progressTask.Finish();
							shredOperationDelegate?.Invoke(fileShred, progressTask.DurationRange);
						} else {
							string								parentDirectoryPath		= shredFileName.GetParentPath(false);
							if (!FileAccessBasic.DirectoryExists(parentDirectoryPath)) {
								this.FileAccessBasic.CreateDirectory(parentDirectoryPath);
							}

							// The lambda captures this copy, because the loop variable of a for
							// statement is shared by all iterations and would hold a later index
							// when the task runs.
							int									asyncFileShredIndex		= fileShredIndex;
							switch (shredOrigin) {
								case ShredOrigin.Single: {
									lock (fileShred) {
										byte[]								data;
										// The data is checked against the source shred checksum
										// while loading, so a corrupt source shred throws before
										// anything is written.
										LoadShredData(this.FileAccessInfoWrite, sourceShredFilePath, sourceShred.Checksum, out data, true, progressTask);

										WriteShred(fileShredIndex, shredFileName, fileShred, data, true, progressTask);
										progressTask.Finish();
										shredOperationDelegate?.Invoke(fileShred, progressTask.DurationRange);
									}
									break;
								}
								case ShredOrigin.Shared: {
									asyncExecutionScope.RunAsync(() => {
										try {
											lock (fileShred) {
												byte[]								data;
												// With the override flag the data is loaded first so
												// the existing shred can be byte-compared before
												// linking; otherwise data stays null, which is safe
												// because DuplicateFileShredManaged then neither
												// reads data nor verifies.
												if (overrideVersionShredFileNameComputation) {
													LoadShredData(this.FileAccessInfoWrite, sourceShredFilePath, sourceShred.Checksum, out data, true, progressTask);
												} else {
													data									= null;
												}

												// If the existing shred does not match, a separate
												// copy is written, and the data is loaded only if it
												// was not loaded yet.
												if (!DuplicateFileShredManaged(asyncFileShredIndex, shredFileName, sourceShredFilePath, fileShred, data, progressTask, false)) {
													if (data == null) {
														LoadShredData(this.FileAccessInfoWrite, sourceShredFilePath, sourceShred.Checksum, out data, true, progressTask);
													}
													WriteShred(asyncFileShredIndex, shredFileName, fileShred, data, true, progressTask);
												}
												progressTask.Finish();
												shredOperationDelegate?.Invoke(fileShred, progressTask.DurationRange);
											}
										} catch {
											progressTask.Cancel();
											throw;
										}
									});
									break;
								}

								// Duplicates reuse a shred file already handled for this file, so
								// nothing is written for them.
								case ShredOrigin.Duplicate:
								case ShredOrigin.SharedDuplicate: {
									lock (fileShred) {
										progressTask.Finish();
										shredOperationDelegate?.Invoke(fileShred, progressTask.DurationRange);
									}
									break;
								}
							}
						}
					} catch {
						progressTask.Cancel();
						throw;
					}
				}
			} finally {
				// The scope is disposed even when the loop throws.
				asyncExecutionScope.Dispose();
			}

			// Attributes and the whole-file checksum are copied from the source rather than
			// recomputed, because no full-file hash is taken on this path.
			shreddedFile.FileAttributesWritable.SetData(source.FileAttributes.Attributes, source.FileAttributes.CreationTime, source.FileAttributes.ModificationTime, source.FileAttributes.AccessTime, source.FileAttributes.SecurityDescription);
			this.shreddedFile.Checksum	= source.Checksum;
			if (write) {
				this.shreddedFile.Write(this.FileAccessBasic);
				this.shreddedFile.WriteRestoreBat(this.FileAccessBasic);
			}
		}


		/// <summary>
		/// Invoked by BlockReadFile for each block; only the first bufferLength bytes of the buffer
		/// belong to the block, so a final shorter block is hashed and stored at its real length.
		/// Progress is 90 units for hashing and 10 for the lookup, on top of the block length.
		/// </summary>
		private void AddFileShred(int fileShredIndex, long dataInBlockLength, byte[] buffer, int bufferLength, IProgressMonitor progressMonitor)
		{
			IProgressMonitorTask				shredProgressMonitorTask				= progressMonitor.StartTask(ShreddedFileHelper.PROGRESS_TASK_NAME, bufferLength + 100, ShreddedFileHelper.PROGRESS_TASK_SHREDINDEX, fileShredIndex);
			try {
				string							shredChecksum							= ShreddedFile.ChecksumToString(CreateHashAlgorithm().ComputeHash(buffer, 0, bufferLength));
				shredProgressMonitorTask[ShreddedFileHelper.PROGRESS_TASK_ORIGIN]		= fileShredIndex;
				shredProgressMonitorTask[ShreddedFileHelper.PROGRESS_TASK_CHECKSUM]		= shredChecksum;
				shredProgressMonitorTask.Worked(90);

				string							shredFileName							= shreddedFile.GetShredFileName(shredChecksum);
				string							filePath								= null;
				IShreddedFile					foundShreddedFile						= null;

				int[]							fileShredIndices						= shreddedFile.GetFileShredIndices(shredChecksum);

				bool							foundInternally							= false;
				if (fileShredIndices.Length != 0) {
					shredProgressMonitorTask["fileShredIndex"]							= fileShredIndices[0];
				} else {
					foreach (IShreddedFile innerIndirectShreddedFile in innerIndirectShreddedFiles) {
						if (innerIndirectShreddedFile.GetFileShred(out fileShredIndices, shredChecksum, bufferLength) != null) {
							filePath													= innerIndirectShreddedFile.GetShredFileName(shredChecksum);
							foundShreddedFile											= innerIndirectShreddedFile;
							foundInternally												= true;
							shredProgressMonitorTask["fileShredAt"]						= innerIndirectShreddedFile.FilePath;
							shredProgressMonitorTask["sourceShredFilePath"]				= filePath;
							shredProgressMonitorTask["fileShredIndex"]					= fileShredIndices[0];

							break;
						}
					}
				}

				FileShred						fileShred;
				ShredOrigin						shredOrigin;

				// Insertion is serialized because blocks can arrive concurrently and each origin
				// depends on the shreds inserted before it.
				lock (this) {
					fileShred														= shreddedFile.InsertShred(fileShredIndex, shredChecksum, bufferLength, foundInternally);
					shredOrigin														= fileShred.Origin;
				}
				shredProgressMonitorTask[ShreddedFileHelper.PROGRESS_TASK_SHREDORIGIN]	= shredOrigin;
				shredProgressMonitorTask[ShreddedFileHelper.PROGRESS_TASK_SHREDFILENAME]	= shredFileName;
				shredProgressMonitorTask.Worked(10);

				lock (fileShred) {
					// If the location of the shred file is not the same as its checksum implies,
					// we must write it there, else we must not, for we should not override the
					// data for collisions.
					if (!foundInternally || !shredFileName.Equals(filePath)) {
						string							parentDirectoryPath						= shredFileName.GetParentPath(false);
						FileAccessBasicExtension.EnsureDirectoryExists(this.FileAccessBasic, parentDirectoryPath);

						switch (shredOrigin) {
							case ShredOrigin.Single: {
								this.WriteShred(fileShredIndex, shredFileName, fileShred, buffer, true, shredProgressMonitorTask);
								break;
							}

							case ShredOrigin.Shared: {
								// Shared data is verified when the other file is version 1.1 or
								// the override flag is set; if the comparison fails, the shred is
								// unshared and written as its own copy.
								if (!DuplicateFileShredManaged(fileShredIndex, shredFileName, filePath, fileShred, buffer, shredProgressMonitorTask, foundShreddedFile.Version.Equals(ShreddedFile.VERSION_1_1))) {
									shreddedFile.UnshareShred(fileShred);
									WriteShred(fileShredIndex, shredFileName, fileShred, buffer, true, shredProgressMonitorTask);
								}
								break;
							}

							case ShredOrigin.Duplicate:
							case ShredOrigin.SharedDuplicate: {
								// A duplicate relies on a shred file that an earlier equal block
								// produced; if it is missing, the operation fails with a backup
								// exception.
								if (!FileAccessBasic.FileExists(shredFileName)) {
									throw new BackupException(ResourceIdentifier.BackupExcWithXFsoPaths, shreddedFile.FilePath, shreddedFile.FilePath, shreddedFile.FilePath, shredFileName);
								}
								if (verifyHardlinks) {
									VerifyShredFileData(fileShredIndex, shredFileName, fileShred, buffer, bufferLength, true, shredProgressMonitorTask);
								}
								break;
							}
						}
					}
				}
				shredProgressMonitorTask.Finish();
				shredOperationDelegate?.Invoke(fileShred, shredProgressMonitorTask.DurationRange);
			} catch {
				shredProgressMonitorTask.Cancel();
				throw;
			}
		}


		/// <summary>
		/// Supplies shreds to BlockWriteFile; an index past the last shred returns null with length
		/// -1, which ends the rebuild.
		/// </summary>
		private byte[] GetFileShred(int fileShredIndex, out int length, IProgressMonitor progressMonitor)
		{
			DateTime				startTime;
			FileShred				fileShred;
			string					shredFileName;

			IProgressMonitorTask	shredProgressMonitorTask;
			byte[]					shredData;

			if (fileShredIndex < shreddedFile.ShredsCount) {
				startTime															= DateTime.Now;
				fileShred															= shreddedFile.GetFileShred(fileShredIndex);
				shredFileName														= shreddedFile.GetShredFileName(fileShred.Checksum);

				shredProgressMonitorTask											= progressMonitor.StartTask(ShreddedFileHelper.PROGRESS_TASK_NAME, fileShred.Length, ShreddedFileHelper.PROGRESS_TASK_SHREDINDEX, fileShredIndex, ShreddedFileHelper.PROGRESS_TASK_SHREDFILENAME, shredFileName, ShreddedFileHelper.PROGRESS_TASK_ORIGIN, fileShredIndex, ShreddedFileHelper.PROGRESS_TASK_SHREDORIGIN, fileShred.Origin, ShreddedFileHelper.PROGRESS_TASK_CHECKSUM, fileShred.Checksum);
				try {
					// Loading enforces the shred checksum, so a damaged shred file aborts the
					// rebuild with a backup exception.
					LoadShredData(this.FileAccessBasic, shredFileName, fileShred.Checksum, out shredData, true, shredProgressMonitorTask);

					shredOperationDelegate?.Invoke(fileShred, new DateRange(startTime, DateTime.Now));

					length															= shredData.Length;
					shredProgressMonitorTask.Finish();
					return shredData;
				} catch {
					shredProgressMonitorTask.Cancel();
					throw;
				}
			} else {
				length																= -1;
				return null;
			}
		}


		/// <summary>
		/// A null checksum accepts any content; a mismatch throws when ensureChecksum is set and
		/// otherwise only makes the method return false.
		/// </summary>
		private bool LoadShredData(IFileAccessBasicRead fileAccess, string filePath, string checksum, out byte[] buffer, bool ensureChecksum, IProgressMonitorTask progressMonitor)
		{
			CopyResult		fileCopyStatus;
			buffer								= fileAccess.ReadAllBytes(filePath, CopyFileOptions.Verify, out fileCopyStatus, progressMonitor);
			bool			verified			= (checksum == null) || (checksum.Equals(ShreddedFile.ChecksumToString(fileCopyStatus.Checksum)));
			if (!verified && ensureChecksum) {
				throw new BackupException(ResourceIdentifier.BackupExcWithXFsoPaths, shreddedFile.FilePath, shreddedFile.FilePath, shreddedFile.FilePath, filePath);
			}

			return verified;
		}


		/// <summary>
		/// The write hash is compared case-insensitively with the shred checksum. The reread
		/// afterwards only happens when ignoreVersionShredFileNameComputation is true: for example,
		/// with the flag false it returns true right away, and with it true and verify true a
		/// differing reread throws.
		/// </summary>
		private bool WriteShred(int fileShredIndex, string shredFilePath, FileShred fileShred, byte[] data, bool verify, IProgressMonitorTask progressMonitorTask)
		{
			progressMonitorTask.SubtaskWork		= fileShred.Length;
			CopyResult			fileCopyStatus	= this.FileAccessBasic.WriteAllBytes(shredFilePath, CopyFileOptions.Verify, data, fileShred.Length, progressMonitorTask);

			if (!fileShred.Checksum.Equals(ShreddedFile.ChecksumToString(fileCopyStatus.Checksum), StringComparison.InvariantCultureIgnoreCase)) {
				throw new BackupException(ResourceIdentifier.BackupExcWithXFsoPaths, shreddedFile.FilePath, shreddedFile.FilePath, shreddedFile.FilePath, shredFilePath);
			}

			return (!ignoreVersionShredFileNameComputation) || VerifyShredFileData(fileShredIndex, shredFilePath, fileShred, data, fileShred.Length, verify, progressMonitorTask);
		}


		/// <summary>
		/// Without the override flag or forced verification the checksum alone is trusted and the
		/// existing shred is linked unread; otherwise its bytes must equal data. A hardlink is
		/// created only if the two paths differ, compared case-insensitively.
		/// </summary>
		private bool DuplicateFileShredManaged(int fileShredIndex, string shredFilePath, string internalTargetFileShredPath, FileShred fileShred, byte[] data, IProgressMonitorTask progressMonitorTask, bool forceVerification)
		{
			if ((!overrideVersionShredFileNameComputation && !forceVerification) || VerifyShredFileData(fileShredIndex, internalTargetFileShredPath, fileShred, data, fileShred.Length, false, progressMonitorTask)) {
				if (!string.Equals(internalTargetFileShredPath, shredFilePath, StringComparison.InvariantCultureIgnoreCase)) {
					this.FileAccessBasic.ElevateTo<IFileAccessHardlink>().CreateHardlink(internalTargetFileShredPath, shredFilePath, true);
				}
				return true;
			} else {
				return false;
			}
		}


		/// <summary>
		/// Opens a separate verify progress task and throws on a mismatch only when throwOnFailure
		/// is set.
		/// </summary>
		private bool VerifyShredFileData(int fileShredIndex, string filePath, FileShred fileShred, byte[] data, int dataLength, bool throwOnFailure, IProgressMonitor progressMonitor)
		{
			IProgressMonitorTask				verifyTask							= progressMonitor.StartTask(ShreddedFileHelper.PROGRESS_TASK_VERIFY_NAME, dataLength, ShreddedFileHelper.PROGRESS_TASK_ORIGIN, fileShredIndex, ShreddedFileHelper.PROGRESS_TASK_CHECKSUM, fileShred.Checksum, ShreddedFileHelper.PROGRESS_TASK_SHREDORIGIN, fileShred.Origin, ShreddedFileHelper.PROGRESS_TASK_SHREDFILENAME, filePath);

			verifyTask.SubtaskWork				= dataLength;
			bool								result								= VerifyShreddedDataCheck(filePath, data, dataLength, progressMonitor);

			verifyTask.Finish();

			if (!result && throwOnFailure) {
				throw new BackupException(ResourceIdentifier.BackupExcWithXFsoPaths, shreddedFile.FilePath, shreddedFile.FilePath, shreddedFile.FilePath, filePath);
			} else {
				return result;
			}
		}


		/// <summary>
		/// Lengths are compared first, so a file one byte longer than the data fails without the
		/// loop; otherwise the first differing byte returns false.
		/// </summary>
		private bool VerifyShreddedDataCheck(string filePath, byte[] data, int dataLength, IProgressMonitor progressMonitor)
		{
			CopyResult		dummyCopyResult;
			byte[]			otherData			= this.FileAccessBasic.ReadAllBytes(filePath, CopyFileOptions.None, out dummyCopyResult, progressMonitor);

			if (otherData.Length != dataLength) {
				return false;
			}

			for (int offset = 0; offset < dataLength; ++offset) {
				if (data[offset] != otherData[offset]) {
					return false;
				}
			}

			return true;
		}
	}
}
