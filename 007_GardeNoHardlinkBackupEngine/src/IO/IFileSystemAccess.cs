/*
 * Declares the session-based WCF service contract through which the backup engine reaches a
 * filesystem, a factory that yields it, and the entry-info and service interfaces it relies on.
 * Members tagged as operation contracts form the remote surface and declare ExceptionFault for
 * failures. The untagged members are not part of the service contract and can only be called on a
 * local object. These cover opening streams, block reads and writes, stream names, hardlink
 * enumeration and installing services. Because SessionMode is Required, a binding without session
 * support cannot host this contract.
 */
using System;
using System.Security.Cryptography;
using System.ServiceModel;
using GardeNo.Net;
using GardeNo.Progress;
using System.IO;
using System.Collections.Generic;
using GardeNo.HardlinkBackup.Engine.IO.Attributes;
using Microsoft.Win32.SafeHandles;

namespace GardeNo.HardlinkBackup.Engine.IO {
	/// <summary>
	/// Remote interface to access the local filesystem.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.Required)]
	[System.ServiceModel.ServiceKnownType(typeof(IO.VolumeInformation))]
	[System.ServiceModel.ServiceKnownType(typeof(IO.FilesystemEntryInfo))]
	public interface IFileSystemAccess {

		/// <summary>
		/// Not an operation, so it stays local; it hands over the IFilesystemServices that supplies
		/// the FileSystem instance, hash algorithm creation and privileged execution.
		/// </summary>
		void InstallFilesystemServices(IFilesystemServices filesystemServices);

		[OperationContract]
		[FaultContract(typeof(Net.ExceptionFault))]
		IEnumerable<IFilesystemEntryInfo> ListFileSystemEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null);

		[OperationContract]
		[FaultContract(typeof(Net.ExceptionFault))]
		string GetFullPath(string path);

		[OperationContract]
		[FaultContract(typeof(Net.ExceptionFault))]
		bool FileExists(string path);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		bool DirectoryExists(string path);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		void DeleteFile(string path, IProgressMonitor progressMonitor = null);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		void DeleteDirectory(string path, bool recursive = false, IProgressMonitor progressMonitor = null);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		void MoveFile(string sourceFile, string targetFile, IProgressMonitor progressMonitor = null);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		IFilesystemEntryInfo GetFileSystemEntryInfo(string path);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		void CreateDirectory(string path);

		/// <summary>
		/// Returns a live FileStream and is not an operation, so only a local instance can serve
		/// it.
		/// </summary>
		FileStream Open(string path, FileMode fileMode, FileAccess fileAccess, FileShare share);

		[OperationContract]
		[FaultContract(typeof(Net.ExceptionFault))]
		FileSystemCapabilities CheckFileSystemCapabilities(string path, FileSystemCapability requested, bool allowChecks);

		/// <summary>
		/// Not an operation; callable only on a local instance.
		/// </summary>
		string[] GetAlternativeDataStreams(string path, bool names);

		IEnumerable<string> EnumerateHardlinks(string path);

		[OperationContract]
		[FaultContract(typeof(Net.ExceptionFault))]
		void CreateHardlink(string sourceFile, string destinationFile, bool overwrite = false);

		[OperationContract]
		[FaultContract(typeof(Net.ExceptionFault))]
		void CreateJunctionPoint(string sourceFile, string destinationFile, bool overwrite = false);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		void CreateSymbolicLink(string sourceFile, string destinationFile, bool targetIsDirectory, bool overwrite = false);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		CopyResult CopyFile(string sourceFile, string targetFile, CopyFileOptions copyOptions, IProgressMonitor progressMonitor = null);

		/// <summary>
		/// Not an operation; it takes a delegate callback, so it is callable only on a local
		/// instance.
		/// </summary>
		CopyResult BlockReadFile(string sourceFile, int blockSize, CopyFileOptions copyFileOptions, BlockReadOperationDelegate blockReadOperation, IProgressMonitor progressMonitor = null);

		/// <summary>
		/// Local only for the same reason as BlockReadFile; fileSize defaults to -1 when the caller
		/// passes none.
		/// </summary>
		CopyResult BlockWriteFile(string targetFile, IFileAttributeData fileAttributeData, CopyFileOptions copyFileOptions, GetBlockOperationDelegate getBlockOperation, long fileSize = -1, IProgressMonitor progressMonitor = null);

		/// <summary>
		/// Reports problems as a returned Exception array and returns the checksum through an out
		/// parameter; the fault contract still covers exceptions that are thrown.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(Net.ExceptionFault))]
		Exception[] BackupFileCopy(string sourceFile, string targetFile, bool copySecurity, out byte[] checksum, IProgressMonitor progressMonitor = null);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		byte[] CalcChecksumForFile(string filename, CopyFileOptions copyFileOptions, IProgressMonitor progressMonitor = null);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		bool CopyInformation(string sourcePath, string targetPath, bool attributes, bool creationDate, bool modificationDate, bool lastAccessDate, bool securityInfo);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		IVolumeInformation GetVolumeInformationFor(string path);

		[FaultContract(typeof(Net.ExceptionFault))]
		[OperationContract]
		IDiskSpaceInfo GetDiskSpaceInfo(string path);
	}

	/// <summary>
	/// Produces IFileSystemAccess instances so callers need not bind to a concrete implementation.
	/// </summary>
	public interface IFileSystemAccessFactory {

		IFileSystemAccess Create();
	}

	/// <summary>
	/// Read-only view of one entry; timestamps come in local and UTC forms, and the Is* flags
	/// classify the entry as a file, a directory or a kind of reparse point.
	/// </summary>
	public interface IFilesystemEntryInfo {

		FileAttributes Attributes { get; }

		string FilePath { get; }

		string FileName { get; }

		long FileSize { get; }

		string AlternateFileName { get; }

		DateTime Created { get; }

		DateTime CreatedUtc { get; }

		DateTime LastAccessed { get; }

		DateTime LastModified { get; }

		DateTime LastAccessedUtc { get; }

		DateTime LastModifiedUtc { get; }

		bool IsDirectory { get; }

		bool IsFile { get; }

		bool IsRegularDirectory { get; }

		bool IsReparsePoint { get; }

		bool IsMountPoint { get; }

		bool IsSymbolicLink { get; }

		string LinkTarget { get; }

	}

	/// <summary>
	/// Bundles what an IFileSystemAccess implementation receives through InstallFilesystemServices.
	/// </summary>
	public interface IFilesystemServices {

		FileSystem FileSystemInstance { get; }

		HashAlgorithm CreateChecksumHashAlgorith();

		/// <summary>
		/// Runs the action with the given PrivilegeAccess for accessPath.
		/// </summary>
		void RunWithPrivileges(PrivilegeAccess access, string accessPath, Action action);
	}
}
