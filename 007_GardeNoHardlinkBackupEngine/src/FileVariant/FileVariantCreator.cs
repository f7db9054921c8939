/*
 * Builds the store's contents while trees are scanned. Base entries map a base name to the source
 * path and its counterpart under each compare root. Directories and files become variants appended
 * to the shared FileVariantStore, and finishing or removing the current directory is passed to
 * that store. A file is accepted only while the store's current directory is its parent.
 */
using System;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileVariant {
	public class FileVariantCreator : IFileVariantCreator {
		private readonly FileVariantStore fileVariantStore;

		public FileVariantCreator(FileVariantStore fileVariantStore) {
			ArgumentChecker.CheckNotNull(fileVariantStore, "fileVariantStore");
			this.fileVariantStore = fileVariantStore;
		}

		public FileVariantStore FileVariantStore {
			get { return this.fileVariantStore; }
		}

		/// <summary>
		/// An empty store also reports 0, which avoids subtracting from a zero count.
		/// </summary>
		public ulong CurrentIndex {
			get {
				if (fileVariantStore.Count == 0) {
					return 0;
				}
				return fileVariantStore.Count - 1;
			}
		}

		public IFileVariant CurrentDirectory {
			get { return GetCurrentDirectory(); }
		}

		public IFileVariant CurrentFileVariant {
			get { return fileVariantStore.LastFileVariant; }
		}

		public BaseEntry CurrentBaseEntry {
			get {
				if (fileVariantStore.CurrentDirectory == null) {
					return null;
				}
				return fileVariantStore.GetBaseEntry(fileVariantStore.CurrentDirectory.FullName);
			}
		}

		/// <summary>
		/// The cast throws if the store's current directory is another variant type; a null
		/// directory stays null.
		/// </summary>
		private DirectoryFileVariant GetCurrentDirectory() {
			return (DirectoryFileVariant)fileVariantStore.CurrentDirectory;
		}

		/// <summary>
		/// Slot 0 is the source directory as given, and every compare root gets the cleaned base
		/// name appended. Base "Docs" with roots R1 and R2 yields the source, then R1 joined with
		/// Docs, then R2 joined with Docs.
		/// </summary>
		public BaseEntry CreateBaseEntry(string baseName, string sourceDirectory, params string[] compareRootDirectories) {
			ArgumentChecker.CheckNotNull(baseName, "baseName");
			ArgumentChecker.CheckNotNull(sourceDirectory, "sourceDirectory");
			baseName = PathUtilities.GetCleanPathName(baseName);
			string[] paths = new string[compareRootDirectories.Length + 1];
			paths[0] = sourceDirectory;
			for (int i = 0; i < compareRootDirectories.Length; ++i) {
				paths[i + 1] = PathUtilities.CombinePaths(compareRootDirectories[i], baseName);
			}
			return CreateBaseEntry(baseName, paths);
		}

		public BaseEntry CreateBaseEntry(string baseName, params string[] rootPaths) {
			return fileVariantStore.CreateBaseEntry(baseName, rootPaths);
		}

		public void CreateDirectory(string fullName, IFileInfo[] fileInfos) {
			ArgumentChecker.CheckNotNull(fullName, "fullName");
			ArgumentChecker.CheckNotNull(fileInfos, "fileInfos");
			// The full name is split into last segment and parent path; unlike CreateFile, no
			// current directory is needed.
			DirectoryFileVariant fileVariant = new DirectoryFileVariant(PathUtilities.GetLastPathSegment(fullName), PathUtilities.GetParentPath(fullName, false), fileInfos);
			fileVariantStore.AddFileVariant(fileVariant);
		}

		public void CreateFile(string fullName, IFileInfo[] fileInfos) {
			ArgumentChecker.CheckNotNull(fullName, "fullName");
			ArgumentChecker.CheckNotNull(fileInfos, "fileInfos");
			ArgumentChecker.CheckNotNull(CurrentDirectory, "currentDirectory");
			// For "docs/readme.txt", the current directory's FullName must equal the parent path
			// derived from that name.
			ArgumentChecker.CheckTrue(CurrentDirectory.FullName.Equals(PathUtilities.GetParentPath(fullName, false)), "file path must have same parent as current directory", fullName, CurrentDirectory.FullName);
			IFileVariant fileVariant = new FileVariant(PathUtilities.GetFileName(fullName, true), CurrentDirectory.FullName, fileInfos);
			fileVariantStore.AddFileVariant(fileVariant);
		}

		public void FinishCurrentDirectory() {
			fileVariantStore.FinishDirectory();
		}

		public void RemoveCurrentDirectory() {
			fileVariantStore.RemoveCurrentDirectory();
		}
	}
}
