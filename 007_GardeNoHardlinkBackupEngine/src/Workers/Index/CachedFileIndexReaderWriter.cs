/*
 * Reads and writes a backup set's index file through a local cache copy. OpenRead downloads the
 * source index into the cache file and opens the inherited reader on the cache stream. OpenWrite
 * creates an empty cache file and opens the inherited writer on it. Close finishes the inherited
 * reader or writer, then either uploads the written cache to the source location or discards the
 * cache. Download and upload progress go to a replaceable work task recorder, and its cancel
 * request is passed back to the transfer through the progress callback.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.IO;
using GardeNo.IO.FileAccess;
using GardeNo.Progress;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.Workers.Index
{
	/// <summary>
	/// Classe zum lesen/schreiben eines LinkBackup-IndexFile's.
	/// </summary>
	public class CachedFileIndexReaderWriter : FileIndexReaderWriter
	{
		public const string TASK_ID_DOWNLOAD_INDEX = "Index.Download";

		public const string TASK_ID_UPLOAD_INDEX = "Index.Upload";

		// The writer's tasks under the names WriteFileIndexProcessor uses: OpenWrite records the
		// download task while it creates the cache file, Close the upload of the written cache.
		public const string TASK_ID_INDEX_WRITE_CACHE_FILE_CHECKSUM = TASK_ID_DOWNLOAD_INDEX;
		public const string TASK_ID_WRITE_INDEX_CACHE_FILE = TASK_ID_UPLOAD_INDEX;

		private readonly CachedFile m_cachedFile;
		private readonly Crypter m_crypter;
		/// <summary>
		/// Default recorder; replace it through WorkTaskRecorder before OpenRead, OpenWrite or
		/// Close if their progress and cancellation should go elsewhere.
		/// </summary>
		private IWorkTaskRecorder m_workTaskRecorder = new SimpleWorkTaskRecorder();

		/// <summary>
		/// The index path is the set's TargetDirectory joined with the index file name. Because
		/// CheckNotNull runs while that first argument is built, a null backupSet throws before
		/// GetCachedIndexFileName is called.
		/// </summary>
		public CachedFileIndexReaderWriter(IBackupSet backupSet, string cacheDirectory,
			IFileAccessBasic indexFileAccess, IFileAccessBasic cacheFileAccess,
			Crypter crypter = null) : this(
			PathUtilities.CombinePaths(ArgumentChecker.CheckNotNull(backupSet, nameof(backupSet)).TargetDirectory,
				IndexConstants.INDEX_FILE_NAME), GetCachedIndexFileName(backupSet, cacheDirectory), indexFileAccess,
			cacheFileAccess, crypter)
		{
		}

		public CachedFileIndexReaderWriter(string indexFile, string cacheFile,
			IFileAccessBasic indexFileAccess, IFileAccessBasic cacheFileAccess,
			Crypter crypter = null)
		{
			ArgumentChecker.CheckNotNull(indexFile, nameof(indexFile));
			ArgumentChecker.CheckNotNull(indexFileAccess, nameof(indexFileAccess));

			m_crypter = crypter;

			// When cacheFileAccess is null, the cache file is accessed through the same file
			// access as the source index.
			m_cachedFile = new CachedFile(indexFile, cacheFile, indexFileAccess,
				(cacheFileAccess ?? indexFileAccess), false);
		}

		/// <summary>
		/// Gibt den Pfad der Datei für den angegebenen BackupSet.
		/// </summary>
		public static string GetIndexFileName(IBackupSet backupSet)
		{
			ArgumentChecker.CheckNotNull(backupSet, nameof(backupSet));

			return PathUtilities.CombinePaths(backupSet.TargetDirectory, IndexConstants.INDEX_FILE_NAME);
		}

		/// <summary>
		/// Gibt den Pfad der Datei für den angegebenen BackupSet.
		/// </summary>
		public static string GetCachedIndexFileName(IBackupSet backupSet, string cacheDirectory)
		{
			// With a null cacheDirectory, the index name goes into the set's own CacheDirectory.
			// Otherwise it is prefixed with the set Id, for example Id 7 gives "7." plus the index
			// name, so several sets can share one cache directory.
			return cacheDirectory == null
				? PathUtilities.CombinePaths(backupSet.CacheDirectory, IndexConstants.INDEX_FILE_NAME)
				: PathUtilities.CombinePaths(cacheDirectory, backupSet.Id.ToString() + "." + IndexConstants.INDEX_FILE_NAME);
		}

		/// <summary>
		/// Reads only the index header straight from the source, without the cache. Returns true
		/// only when the file exists and its stored version matches the running assembly in major
		/// and minor parts.
		/// </summary>
		public static bool HasIndexFile(IBackupSet backupSet, IFileAccessBasicRead fileAccess)
		{
			var indexFile = GetIndexFileName(backupSet);

			if (fileAccess.FileExists(indexFile))
			{
				using (var stream = fileAccess.OpenRead(indexFile))
				using (var indexFileHandling = new FileIndexReaderWriter())
				{
					indexFileHandling.OpenRead(stream, backupSet.TargetDirectory);
					return indexFileHandling.FileVersion
						.IsMajorMinorCompatibleWith(AssemblyHelper.AssemblyVersion);
				}
			}

			return false;
		}


		#region Properties

		/// <summary>
		/// Parent directory of the source index, passed as the root directory when the inherited
		/// reader or writer is opened.
		/// </summary>
		public string RootDirectory => PathUtilities.GetParentPath(m_cachedFile.SourcePath, false);

		public string IndexFile => m_cachedFile.SourcePath;

		public IFileAccessBasic FileAccess => m_cachedFile.FileAccessSource;
		public IFileAccessBasic FileAccessLocal => m_cachedFile.FileAccessLocal;

		//Task-Rekorder
		public IWorkTaskRecorder WorkTaskRecorder
		{
			get { return m_workTaskRecorder; }
			set { m_workTaskRecorder = value; }
		}

		#endregion

		public void OpenRead()
		{
			using (var workTask = m_workTaskRecorder.RecordTask(TASK_ID_DOWNLOAD_INDEX,
				nameof(BackupMessages.DownloadIndex), m_cachedFile.SourcePath, nameof(BackupMessages.DownloadIndexCache), m_cachedFile.CachePath))
			{
				try
				{
					// The callback gets the total size and the bytes done so far. It updates the
					// task size only when the size changes, and returns false once cancellation is
					// requested.
					m_cachedFile.Download((size, work) =>
					{
						if (workTask.Size != size)
						{
							workTask.Size = size;
							workTask.TotalWork = size;
						}
						workTask.Work = work;
						return !m_workTaskRecorder.CancelRequested;
					});

					// The inherited reader works on the downloaded cache copy, never on the source
					// file directly.
					OpenRead(m_cachedFile.OpenRead(), RootDirectory, m_crypter);
				}
				catch
				{
					// The task is marked cancelled before the exception is rethrown, so disposing
					// it does not leave it looking successful.
					workTask.Cancel();
					throw;
				}
			}
		}

		public void OpenWrite()
		{
			using (var workTask = m_workTaskRecorder.RecordTask(TASK_ID_DOWNLOAD_INDEX,
				nameof(BackupMessages.DownloadIndex), m_cachedFile.SourcePath,
				nameof(BackupMessages.DownloadIndexCache), m_cachedFile.CachePath))
			{
				try
				{
					// No existing index is downloaded here; FileMode.Create truncates the cache,
					// so the whole index is rewritten and reaches the source only when Close
					// uploads it.
					m_cachedFile.CreateNew();
					OpenWrite(m_cachedFile.OpenWrite(FileMode.Create, System.IO.FileAccess.Write,
						FileShare.None), RootDirectory, m_crypter);
				}
				catch
				{
					workTask.Cancel();
					throw;
				}
			}
		}

		public bool Close()
		{
			// Returns true when nothing is open. Otherwise it returns true when the inherited
			// Close reports false or the upload fails, and false after a successful upload or
			// after closing a read.
			if (!m_cachedFile.IsOpen) return true;

			// Read before the inherited Close so that the mode of this session decides between
			// upload and discard.
			var isWriting = IsWriting;

			bool filediffs = !base.Close();

			// The cache file is closed before it is uploaded or discarded.
			m_cachedFile.Close();

			if (filediffs)
			{
				m_cachedFile.DiscardCache();
			}
			else
			{
				if (isWriting)
				{
					// Recorded under the upload id with the cache as source and the index as
					// destination, the reverse of the download.
					using (var workTask = m_workTaskRecorder.RecordTask(TASK_ID_UPLOAD_INDEX,
						nameof(BackupMessages.DownloadIndex), m_cachedFile.CachePath,
						nameof(BackupMessages.DownloadIndexCache), m_cachedFile.SourcePath))
						try
						{
							m_cachedFile.Upload(true, (size, work) =>
							{
								if (workTask.Size != size)
								{
									workTask.Size = size;
									workTask.TotalWork = size;
								}
								workTask.Work = work;
								return !m_workTaskRecorder.CancelRequested;
							});

							workTask.Finish();
						}
						catch
						{
							// Upload exceptions are swallowed; the caller sees them only as a true
							// return value and a cancelled task.
							filediffs = true;
							workTask.Cancel();
						}
				}
				else
				{
					// After a read session the cache is dropped, so the next OpenRead downloads
					// again.
					m_cachedFile.DiscardCache();
				}
			}

			return filediffs;
		}

		/// <summary>
		/// Ignores the inherited Close result and drops the cache even after writing, so the source
		/// index stays unchanged.
		/// </summary>
		public void Discard()
		{
			if (!m_cachedFile.IsOpen) return;

			base.Close();

			m_cachedFile.Close();
			m_cachedFile.DiscardCache();
		}

		public override void Dispose()
		{
			// Disposing a writer without calling Discard first uploads its cache.
			Close();
		}
	} // class CachedFileIndexReaderWriter
} // namespace
