/*
 * Provides the process-wide file system facade. The static constructor creates a single instance
 * over DefaultFileSystemAccess, and every IFileSystemAccess call is forwarded to the access object
 * currently installed. That object can be swapped at runtime, either directly or through a
 * factory; Copy uses the factory to build separate instances that share the impersonator.
 * FileSystem serves as its own IFilesystemServices and hands itself to each installed access. It
 * also keeps per-path caches of file system capabilities and, when enabled, of hardlink groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using GardeNo.HardlinkBackup.Engine.IO.Attributes;
using GardeNo.HardlinkBackup.Engine.IO.Common;
using GardeNo.HardlinkBackup.Engine.IO.Raw;
using GardeNo.IO.FileAccess;
using GardeNo.IO.Hash;
using GardeNo.Logging;
using GardeNo.Progress;
using GardeNo.Threading;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using GardeNo.Win32;

namespace GardeNo.HardlinkBackup.Engine.IO
{
	public class FileSystem : AbstractDelegateFileSystemAccess, IFileAccessInfoWrite, IFileAccessInfoRead,
		IFileAccessBasicRead, IFileAccess, IFileAccessBasic, IFileAccessAttributes, IFileAccessHardlink,
		IFilesystemServices
	{
		private FileSystem(IFileSystemAccess fileSystemAccess)
		{
			this.InstallFileSystemAccess(fileSystemAccess);
		}

		/// <summary>
		/// The swap happens under lock(this). The self-install call only checks the services
		/// argument, and then the new access receives this instance as its services provider.
		/// </summary>
		public void InstallFileSystemAccess(IFileSystemAccess fileSystemAccess)
		{
			ArgumentChecker.CheckNotNull<IFileSystemAccess>(fileSystemAccess, "fileSystemAccess");
			lock (this)
			{
				this.currentAccess = fileSystemAccess;
				IFileSystemAccess fileSystemAccess2 = this;
				fileSystemAccess2.InstallFilesystemServices(this);
				this.currentAccess.InstallFilesystemServices(this);
			}
		}

		public static FileSystem Instance
		{
			get
			{
				return FileSystem.instance;
			}
		}

		/// <summary>
		/// This stores the factory that Copy needs. Until it has been called, accessFactory is
		/// null.
		/// </summary>
		public static void InstallFileSystemAccess(IFileSystemAccessFactory fileSystemAccessFactory)
		{
			ArgumentChecker.CheckNotNull<IFileSystemAccessFactory>(fileSystemAccessFactory, "fileSystemAccessFactory");
			Logger.Debug("Installing new file system", new object[]
			{
				fileSystemAccessFactory,
			});
			FileSystem.accessFactory = fileSystemAccessFactory;
			FileSystem.instance.InstallFileSystemAccess(fileSystemAccessFactory.Create());
		}

		public static FileSystem Copy()
		{
			return new FileSystem(FileSystem.accessFactory.Create())
			{
				Impersonator = FileSystem.instance.Impersonator,
			};
		}

		public IFileSystemAccess FileSystemAccess
		{
			get
			{
				return this.currentAccess;
			}
		}

		/// <summary>
		/// Accepts only this instance. Any other provider fails through ArgumentChecker.Fail.
		/// </summary>
		public override void InstallFilesystemServices(IFilesystemServices filesystemServices)
		{
			if (this != filesystemServices)
			{
				ArgumentChecker.Fail("The file system is it's own filesytem service provider.");
			}
		}

		public int HashLengthBytes
		{
			get
			{
				return FileSystem.hashLengthBytes;
			}
		}

		public Impersonator Impersonator
		{
			get
			{
				return this.impersonator;
			}
			set
			{
				this.impersonator = value;
			}
		}

		/// <summary>
		/// Impersonates for the rest of the call chain only when an impersonator exists and is not
		/// already active; otherwise the next handler runs unchanged.
		/// </summary>
		public void AsyncExecutionScopeImpersonationHandler(AsyncExecutionScope.ExecuteActionCaller caller)
		{
			if (this.Impersonator != null && !this.Impersonator.IsImpersonated)
			{
				using (this.Impersonator.Impersonate())
				{
					caller.InvokeNext();
				}
			}
			else
			{
				caller.InvokeNext();
			}
		}

		public FileSystem FileSystemInstance
		{
			get
			{
				return this;
			}
		}

		[Obsolete]
		public CopyResult CopyFile(string sourceFile, string targetFile, CopyFileOptions copyOptions, IProgressMonitor progressMonitor = null)
		{
			return this.FileCopy(sourceFile, targetFile, copyOptions, progressMonitor);
		}

		/// <summary>
		/// Calls the delegate directly and unwraps TargetInvocationException, so callers see the
		/// real exception.
		/// </summary>
		protected override object CallMethodProxy(System.Delegate method, params object[] args)
		{
			try
			{
				return method.DynamicInvoke(args);
			}
			catch (TargetInvocationException ex)
			{
				ex.InnerException.PreserveStackTrace();
				throw ex.InnerException;
			}
		}

		protected override IFileSystemAccess DelegateInstance
		{
			get
			{
				return this.currentAccess;
			}
		}

		public FileStream OpenRead(string path, FileShare share, CopyFileOptions copyFileOptions = CopyFileOptions.None, int bufferSize = -1)
		{
			return this.Open(path, FileMode.Open, System.IO.FileAccess.Read, share, copyFileOptions, bufferSize);
		}

		public IEnumerable<string> ListEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null)
		{
			ArgumentChecker.CheckNotNull<string>(directory, "directory");
			return this.ListFileSystemEntries(directory, includeDirectories, includeFiles, includeLinks, searchPattern, false)
				.Select(fileSystemEntryInfo => fileSystemEntryInfo.FilePath);
		}

		/// <summary>
		/// A cached array holds the whole group, including the queried path, so a hit returns that
		/// array without the path. Only groups of five or more other links are cached. Each member
		/// is mapped to the shared array unless it already has an entry. For example, path A with
		/// links B–F is stored under A through F, and a later query for C returns the group without
		/// C. Any exception yields the empty NoHardlinks array.
		/// </summary>
		public virtual string[] GetHardlinks(string path)
		{
			string[] array;
			try
			{
				bool cachingEnabled;
				bool found = false;
				array = null;
				lock (this.hardlinkCache)
				{
					cachingEnabled = this.hardlinkCachingEnabled;
					if (cachingEnabled)
					{
						found = this.hardlinkCache.TryGetValue(path, out array);
					}
				}

				if (cachingEnabled)
				{
					if (found)
					{
						return array.Remove(path);
					}

					var hardlinks = this.EnumerateHardlinks(path).ToArray();
					if (hardlinks.Length >= 5)
					{
						array = hardlinks.Add(path);
						lock (this.hardlinkCache)
						{
							foreach (var text in array)
							{
								if (!this.hardlinkCache.ContainsKey(text))
								{
									this.hardlinkCache.Add(text, array);
								}
							}
						}
					}

					return hardlinks;
				}

				return this.EnumerateHardlinks(path).ToArray();
			}
			catch
			{
				array = FileSystem.NoHardlinks;
			}

			return array;
		}

		/// <summary>
		/// Caching starts disabled because the flag defaults to false. This call both empties the
		/// cache and sets the flag.
		/// </summary>
		public void ClearHardlinkCache(bool allowcaching)
		{
			lock (this.hardlinkCache)
			{
				this.hardlinkCache.Clear();
				this.hardlinkCachingEnabled = allowcaching;
			}
		}

		/// <summary>
		/// Paths are normalised to long, suffixed form so that equal directories share a cache key.
		/// forceCheck bypasses the cache and overwrites the entry. The check runs while the lock is
		/// held, so concurrent capability checks are serialised.
		/// </summary>
		public FileSystemCapabilities GetFileSystemCapabilities(string path, bool forceCheck = false)
		{
			ArgumentChecker.CheckNotNull<string>(path, "path");
			path = PathUtilities.GetSuffixedPathName(PathUtilities.GetLongPath(path));
			FileSystemCapabilities result;
			lock (this.capabilitiesCache)
			{
				if (this.capabilitiesCache.ContainsKey(path) && !forceCheck)
				{
					result = this.capabilitiesCache[path];
				}
				else
				{
					var fileSystemCapabilities = this.CheckFileSystemCapabilities(path, FileSystemCapability.All, forceCheck);
					if (this.capabilitiesCache.ContainsKey(path))
					{
						this.capabilitiesCache[path] = fileSystemCapabilities;
					}
					else
					{
						this.capabilitiesCache.Add(path, fileSystemCapabilities);
					}

					result = fileSystemCapabilities;
				}
			}

			return result;
		}

		/// <summary>
		/// Walks up from the path towards the root, returning the first cached entry. It never runs
		/// a check, and it returns UNDETERMINED_ALL when no ancestor is cached.
		/// </summary>
		public FileSystemCapabilities GetFileSystemCapabilitiesOfParent(string path)
		{
			ArgumentChecker.CheckNotNull<string>(path, "path");
			path = PathUtilities.GetSuffixedPathName(PathUtilities.GetLongPath(path));
			lock (this.capabilitiesCache)
			{
				while (!string.IsNullOrEmpty(path))
				{
					if (this.capabilitiesCache.ContainsKey(path))
					{
						return this.capabilitiesCache[path];
					}

					path = PathUtilities.GetParentPath(path, true);
				}
			}
			return FileSystemCapabilities.UNDETERMINED_ALL;
		}

		/// <summary>
		/// Forwards to a delegating access so that its own privilege handling applies, such as the
		/// retry in RetryImpersonatedFileSystemAccess.
		/// </summary>
		public override void RunWithPrivileges(PrivilegeAccess access, string accessPath, Action action)
		{
			if (this.currentAccess is AbstractDelegateFileSystemAccess)
			{
				((AbstractDelegateFileSystemAccess) this.currentAccess).RunWithPrivileges(access, accessPath, action);
			}
			else
			{
				base.RunWithPrivileges(access, accessPath, action);
			}
		}

		public MBR ReadMBRFromDevice(string path)
		{
			// The MBR is parsed from the first 512 bytes of the device, read from offset 0.
			return new MBR(this.ReadFromDevice(path, 0L, 512));
		}

		/// <summary>
		/// Both branches produce SHA-256; the isVistaOrLater flag chooses between the managed and
		/// the CryptoServiceProvider implementation.
		/// </summary>
		public IHashAlgorithm CreateChecksumHashAlgorithm()
		{
			if (!this.isVistaOrLater)
			{
				return HashAlgorithmAdapter.FromHashAlgorithm(new SHA256Managed());
			}

			return HashAlgorithmAdapter.FromHashAlgorithm(new SHA256CryptoServiceProvider());
		}

		HashAlgorithm IFilesystemServices.CreateChecksumHashAlgorithm()
		{
			if (!this.isVistaOrLater)
			{
				return new SHA256Managed();
			}

			return new SHA256CryptoServiceProvider();
		}

		public int ChecksumHashLength()
		{
			return FileSystem.hashLengthBytes;
		}

		public bool CanElevateTo<T>() where T : IFileAccess
		{
			return this is T;
		}

		/// <summary>
		/// This is a plain cast of this instance, so it throws InvalidCastException when
		/// CanElevateTo&lt;T&gt; is false.
		/// </summary>
		public T ElevateTo<T>() where T : IFileAccess
		{
			return (T) (object) this;
		}

		static FileSystem()
		{
			FileSystem.NoHardlinks = new string[0];
			// HashSize is in bits, so 256 >> 3 gives 32 bytes. These fields are set before the
			// instance is built.
			FileSystem.hashLengthBytes = new SHA256Managed().HashSize >> 3;
			IFileSystemAccess fileSystemAccess = new Default.DefaultFileSystemAccess();
			Logger.Debug("new FileSystem", new object[]
			{
				fileSystemAccess,
			});
			FileSystem.instance = new FileSystem(fileSystemAccess);
		}

		private readonly bool isVistaOrLater = OSUtilities.IsOSAtLeastVista();

		private readonly Dictionary<string, FileSystemCapabilities> capabilitiesCache = new Dictionary<string, FileSystemCapabilities>();

		/// <summary>
		/// Maps each member path of a cached hardlink group to the array shared by the whole group.
		/// </summary>
		private readonly WeakDictionary<string, string[]> hardlinkCache = new WeakDictionary<string, string[]>(false);
		private bool hardlinkCachingEnabled;

		private IFileSystemAccess currentAccess;

		private Impersonator impersonator;
		private static readonly string[] NoHardlinks;
		private static readonly int hashLengthBytes;
		private static readonly FileSystem instance;
		private static IFileSystemAccessFactory accessFactory;
	}
}
