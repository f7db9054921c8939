namespace GardeNo.Utilities
{
    using System;
    using System.IO;
    using System.Security.AccessControl;
    using System.Runtime.InteropServices;
    using GardeNo.Win32;
    using GardeNo.Utilities.Extensions;
    using System.Security;

    /// <summary>
    /// Static helpers for copying, deleting and linking files and directories; several of them
    /// create missing target directories as a side effect.
    /// </summary>
    public static class FileUtilities
    {
        /// <summary>
        /// Win32 CreateHardLink takes the new link name first and the existing file second, and
        /// returns zero on failure; SetLastError lets the caller read the error code.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = ("CreateHardLink"), CharSet = (CharSet.Auto), SetLastError = (true))]
        static extern int CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);
        /// <summary>
        /// Win32 CreateSymbolicLink also takes the link name first; dwFlags 1 marks a directory
        /// target and 0 a file target.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = (CharSet.Unicode), SetLastError = (true))]
        static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, uint dwFlags);

        /// <summary>
        /// Makes sure that a directory exists for the given file path 
        /// </summary>
        public static void EnsureDirectoryForFileExists(String filePath)
        {
            // The parent path is computed without touching the file itself, so the file need not
            // exist yet.
            String parentPath = PathUtilities.GetParentPath(filePath, false);
            if (!Directory.Exists(parentPath))
            {
                // CreateDirectory also creates every missing ancestor, so deep target paths work
                // in one call.
                Directory.CreateDirectory(parentPath);
            }
        }

        /// <summary>
        /// Copies a file, its attributes and its permissions to a new location. Missing directories will be created 
        /// on the target path.
        /// </summary>
        /// <param name="sourcePath">Source file path.</param>
        /// <param name="targetPath">Destination file path.</param>
        /// <param name="overwrite">Indicates if target file shall be overwritten</param>
        /// <param name="copySecurityAttributes">Specifies if file security attributes shall be copied</param>
        /// <returns>If the functions fails, false will be returned. The file may not be 
        /// FULLY copied in this case (ex. if missing administrative rights disallow copying security
        /// attributes)</returns>
        /// <remarks>Creation / last write / access times and file attributes are copied for directories and
        /// the source file to the target file. If owner or group information cannot be copied, there's no failure. 
        /// Owner is always changed to the current user.</remarks>
        public static Boolean CopyFileWithAttributes(String sourcePath, String targetPath,
            Boolean overwrite, Boolean copySecurityAttributes = true)
        {
            ArgumentChecker.CheckNotNull(sourcePath, "sourcePath");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            String destinationDirectory;
            DirectoryInfo parentDirectory;
            Boolean result = true;
            FileInfo from = new FileInfo(sourcePath);

            // Create files directoy (for first file) 
            destinationDirectory = PathUtilities.GetParentPath(targetPath, false);
            // Directory times and permissions are copied only when this call creates the
            // directory; an existing target directory keeps its own.
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
                parentDirectory = from.Directory;

                // A drive root has no meaningful times or ACL to copy onto a normal folder, so it
                // is skipped.
                if (!IsDriveRoot(parentDirectory.FullName))
                {
                    // Copy attributes                     
                    try
                    {
                        // Failures to set directory times are ignored and do not affect the
                        // result.
                        Directory.SetCreationTimeUtc(destinationDirectory, parentDirectory.CreationTimeUtc);
                        Directory.SetLastWriteTimeUtc(destinationDirectory, parentDirectory.LastWriteTimeUtc);
                        Directory.SetLastAccessTimeUtc(destinationDirectory, parentDirectory.LastAccessTimeUtc);
                    }
                    catch { }
                    // Copy Permissions
                    CopySecurityInformation(parentDirectory.FullName, destinationDirectory);
                }
            }
           
            // Copy the file
            FileInfo to = from.CopyTo(targetPath, overwrite);

            // Copy attributes.
            try
            {
                to.CreationTimeUtc = from.CreationTimeUtc;
                // Only creation and access times are taken from the source here; the last write
                // time is assigned from the target itself.
                to.LastWriteTimeUtc = to.LastWriteTimeUtc;
                to.LastAccessTimeUtc = from.LastAccessTimeUtc;
            }
            catch
            {
                result = false;
            }

            if (copySecurityAttributes)
            {
                // The flag is combined with &= so a failure while setting times still yields false
                // even when the ACL copy succeeds.
                result &= CopySecurityInformation(sourcePath, targetPath);
            }
            return result;
        }

        /// <summary>
        /// Copies the security information from the file given by its source path to the file specified
        /// by the target path.
        /// </summary>
        /// <param name="sourcePath">Source path.</param>
        /// <param name="targetPath">Target path.</param> 
        /// <returns>If the operation fails, false will be returned</returns>
        /// <remarks>Target owner is set to be the current user.</remarks>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public static Boolean CopySecurityInformation(String sourcePath, String targetPath)
        {
            ArgumentChecker.CheckNotNull(sourcePath, "sourcePath");
            ArgumentChecker.CheckNotNull(targetPath, "targetPath");

            try
            {
                // Taking ownership and writing owner or SACL entries for another principal need
                // these privileges; PrivilegeEnabler holds them only inside the using block.
                Privilege[] privilegesNeeded = new Privilege[]{
                Privilege.TakeOwnership,
                Privilege.Backup,
                Privilege.Security,
                Privilege.Restore
            };

                using (new PrivilegeEnabler(privilegesNeeded))
                {
                    // Source and target must both be directories, or both files; a mix falls
                    // through and returns false.
                    if (Directory.Exists(sourcePath) && Directory.Exists(targetPath))
                    {
                        // For Directories                        
                        FileAttributes attributes = File.GetAttributes(sourcePath);
                        File.SetAttributes(targetPath, attributes);

                        DirectorySecurity directoryAclFrom, directoryAclTo;
                        directoryAclFrom = Directory.GetAccessControl(sourcePath, AccessControlSections.All);
                        directoryAclTo = new DirectorySecurity();
                        // The descriptor is copied in binary form so that owner, group, DACL and
                        // SACL come across together.
                        directoryAclTo.SetSecurityDescriptorBinaryForm(directoryAclFrom.GetSecurityDescriptorBinaryForm());
                        // The owner is first set to the current user so that the following
                        // SetAccessControl is allowed to write the descriptor.
                        directoryAclTo.SetOwner(System.Security.Principal.WindowsIdentity.GetCurrent().User);

                        Directory.SetAccessControl(targetPath, directoryAclTo);
                        // The target ACL is read back and the source owner applied in a second
                        // write; if that write throws, the catch returns false while the current
                        // user remains owner.
                        directoryAclTo = Directory.GetAccessControl(targetPath);
                        directoryAclTo.SetOwner(directoryAclFrom.GetOwner(typeof(System.Security.Principal.NTAccount)));
                        Directory.SetAccessControl(targetPath, directoryAclTo);
                        return true;
                    }

                    // For Files
                    if (File.Exists(sourcePath) && File.Exists(targetPath))
                    {
                        FileAttributes attributes = File.GetAttributes(sourcePath);
                        File.SetAttributes(targetPath, attributes);

                        FileSecurity fileAclFrom, fileAclTo;
                        fileAclFrom = File.GetAccessControl(sourcePath, AccessControlSections.All);
                        fileAclTo = new FileSecurity();
                        fileAclTo.SetSecurityDescriptorBinaryForm(fileAclFrom.GetSecurityDescriptorBinaryForm());
                        // Same two-step owner handling as for directories: the current user first,
                        // then the source owner.
                        fileAclTo.SetOwner(System.Security.Principal.WindowsIdentity.GetCurrent().User);

                        File.SetAccessControl(targetPath, fileAclTo);
                        fileAclTo = File.GetAccessControl(targetPath);
                        fileAclTo.SetOwner(fileAclFrom.GetOwner(typeof(System.Security.Principal.NTAccount)));
                        File.SetAccessControl(targetPath, fileAclTo);
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                // Any failure, including missing privileges, is reported only as false and the
                // exception is dropped.
                return false;
            }
        }

        /// <summary>
        /// Checks if a specified directory path is a drive root
        /// </summary>
        /// <param name="path">Path to test</param>
        /// <returns>true if path is a drive root; false if not.</returns>
        public static Boolean IsDriveRoot(String path)
        {
            ArgumentChecker.CheckNotNull(path, "path");

            // GetParent returns null for a root such as "C:\", which covers most roots without
            // comparing strings.
            if (Directory.GetParent(path) == null)
            {
                return true;
            }

            // The comparison is exact and ordinal: "C:\" matches a logical drive, "c:\" or "C:"
            // does not.
            return Directory.GetLogicalDrives().Contains(path);
        }

        /// <summary>
        /// Deletes a given directory without caring of read-only flags
        /// </summary>
        /// <param name="directory">Target directory</param>
        /// <remarks>Read-Only files are deleted safely</remarks>
        public static void DeleteDirectory(String directory)
        {
            ArgumentChecker.CheckNotNull(directory, "directory");

            try
            {
                // First do the normal deleting...                        
                Directory.Delete(directory, true);
            }
            catch (UnauthorizedAccessException)
            {
                // This might happen, if we have directories with no access 
                // Try to delete files file by one 
                DeleteDirectoryInternal(directory);
            }
            catch (IOException)
            {
                // This could happen for items which are marked read-only 
                DeleteDirectoryInternal(directory);
            }

        }

        /// <summary>
        /// Recursive fallback that clears read-only flags and keeps going past failures, then
        /// rethrows the last exception so the caller still sees that deletion was incomplete.
        /// </summary>
        private static void DeleteDirectoryInternal(String directory)
        {
            String[] files = Directory.GetFiles(directory);
            String[] dirs = Directory.GetDirectories(directory);
            Exception lastException = null;

            // Subdirectories are emptied before the files and before the directory itself, because
            // a directory can only be removed once its contents are gone.
            foreach (String dir in dirs)
            {
                try
                {
                    DeleteDirectoryInternal(dir);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }
            }

            foreach (String file in files)
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }
            }

            try
            {
                // The directory's own read-only attribute is cleared as well, since it can block
                // Directory.Delete.
                File.SetAttributes(directory, FileAttributes.Normal);
                Directory.Delete(directory, true);
            }
            catch (Exception ex)
            {
                lastException = ex;
            }

            if (lastException != null)
            {
                throw lastException;
            }
        }

        /// <summary>
        /// Tests if it is possible to create files in the specified directory
        /// </summary>
        /// <param name="destinationDirectory">Directory to test</param>
        /// <returns>true if it is possible to create files (and directories) at the
        /// specified location, otherwise false</returns>
        /// <remarks>Directories will be created if they do not exist. Possibly existing
        /// test files will be deleted.</remarks>
        public static bool CanCreateFiles(String destinationDirectory)
        {
            ArgumentChecker.CheckNotNull(destinationDirectory, "destinationDirectory");

            String filename = PathUtilities.CombinePaths(destinationDirectory, "Test.cs");
            try
            {
                // create directory if it doesn't exist
                if (!Directory.Exists(destinationDirectory)) Directory.CreateDirectory(destinationDirectory);

                // get list of existing files in destination directory
                int index = 0;
                // Existing files are never overwritten: "Test.cs" is tried first, then "Test0.cs",
                // "Test1.cs" and so on.
                while (File.Exists(filename))
                {
                    // if test file exists, try to add name postfix
                    filename = PathUtilities.CombinePaths(destinationDirectory, 
                        "Test" + index + ".cs");
                    index++;
                }

                // Test write access by creating random file                
                try
                {
                    // Creating and then deleting the file proves write and delete access; a
                    // failure in either step returns false.
                    File.Create(filename).Close();
                }
                finally
                {
                    // The test file is deleted in finally so that it does not remain even when
                    // closing fails.
                    File.Delete(filename);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests if the file system of the specified directory supports hard links
        /// </summary>
        /// <param name="destinationDirectory">Directory to test</param>
        /// <returns>true if the file system of the destination directory support hard links,
        /// otherwise false</returns>
        public static bool SupportsHardLinks(String destinationDirectory)
        {
            ArgumentChecker.CheckNotNull(destinationDirectory, "destinationDirectory");
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            String filename_src, filename_link;
            filename_src = PathUtilities.CombinePaths(destinationDirectory, "TestSource.cs");
            filename_link = PathUtilities.CombinePaths(destinationDirectory, "TestLink.cs");
            // sourceCreated makes sure only a source file made by this test gets deleted; an
            // existing TestSource.cs is left untouched.
            Boolean result, sourceCreated = false;

            try
            {
                // make sure source file exists
                if (!File.Exists(filename_src))
                {
                    File.Create(filename_src).Close();
                    sourceCreated = true;
                }

                // get list of existing files in destination directory
                int index = 0;
                while (File.Exists(filename_link))
                {
                    // if test file exists, try to add name postfix
                    filename_link = PathUtilities.CombinePaths(destinationDirectory,
                        "TestLink" + index + ".cs");
                    index++;
                }

                // Test create link
                CreateHardLink(filename_src, filename_link, true);
                result = true;
            }
            catch (UnauthorizedAccessException)
            {
                // Other exception types are not caught and reach the caller; result is set only on
                // the handled paths.
                result = false;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                result = false;
            }
            finally
            {
                if (sourceCreated)
                {
                    try
                    {
                        File.Delete(filename_src);
                    }
                    catch { }
                }
                // The link file is deleted whether or not it was created; a failed delete is
                // ignored.
                try
                {
                    // Delete unproper link
                    File.Delete(filename_link);
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Creates a hard link to a file that is identical to the source file.
        /// </summary>
        /// <param name="sourcePath">Source path</param>
        /// <param name="destPath">Destination path. Destination directory (only for directories) 
        /// shall not exist</param>
        /// <param name="overwrite">Indicates if an existing file should be overwritten</param>
        /// <remarks>If necessary, the directory, which contains destination path will be created
        /// and full access permissions will be applied. </remarks>
        /// <exception cref="System.ComponentModel.Win32Exception">If link could be created</exception>
        public static void CreateHardLink(String sourcePath, String destPath, Boolean overwrite)
        {
            ArgumentChecker.CheckNotNull(sourcePath, "sourcePath");
            ArgumentChecker.CheckNotNull(destPath, "destPath");

            // Source must exist
            if (!File.Exists(sourcePath))
            {
                throw new Exception("File " + sourcePath + " cannot be found...");
            }

            String directoryPath = PathUtilities.GetParentPath(destPath, false);

            // Times, attributes and ACL are copied from the source's parent only when the
            // destination directory is newly created; the overwrite deletion is skipped on that
            // path because the new directory cannot hold the file yet.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
                String sourcePath2 = PathUtilities.GetParentPath(sourcePath, false);

                if (!IsDriveRoot(sourcePath2))
                {
                    Directory.SetLastWriteTime(directoryPath, Directory.GetLastWriteTime(sourcePath2));
                    File.SetAttributes(directoryPath, File.GetAttributes(sourcePath2));
                    Directory.SetAccessControl(directoryPath, Directory.GetAccessControl(sourcePath2));
                }
            }
            else
            {
                // What about overwriting existing destination path
                if (overwrite
                    && File.Exists(destPath))
                {
                    File.Delete(destPath);
                }
            }

            // Fire call to windows api
            if (CreateHardLink(destPath, sourcePath, IntPtr.Zero) == 0)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Copies one stream to another
        /// </summary>
        /// <param name="input">Input stream</param>
        /// <param name="output">Output stream</param>
        /// <remarks>
        /// Input and output streams are NOT positioned at their origin before and after this method!
        /// </remarks>
        public static void CopyStream(Stream input, Stream output)
        {
            // Copies in 4096-byte chunks until Read returns 0; the final Write of 0 bytes writes
            // nothing.
            byte[] buffer = new byte[4096];

            int bytesRead = 0;
            do
            {
                bytesRead = input.Read(buffer, 0, buffer.Length);
                output.Write(buffer, 0, bytesRead);
            }
            while (bytesRead > 0);
        }

        /// <summary>
        /// Creates a symbolic link to a file or directory that is identical to the source one.
        /// </summary>
        /// <param name="sourcePath">Source path</param>
        /// <param name="destPath">Destination path. Destination directory (only for directories) 
        /// shall not exist</param>
        /// <param name="overwrite">Indicates if an existing file should be overwritten</param>
        /// <remarks>If necessary, the directory, which contains destination path will be created
        /// and full access permissions will be applied. </remarks>
        /// <exception cref="System.ComponentModel.Win32Exception">If link could be created</exception>
        public static void CreateSymbolicLink(String sourcePath,
                                              String destPath,
                                              Boolean overwrite)
        {
            ArgumentChecker.CheckNotNull(sourcePath, "sourcePath");
            ArgumentChecker.CheckNotNull(destPath, "destPath");

            // Source must exist
            if (!File.Exists(sourcePath)
                && !Directory.Exists(sourcePath))
            {
                throw new Exception("File/Directoy " + sourcePath + " cannot be found...");
            }

            String directoryPath = PathUtilities.GetParentPath(destPath, false);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            else
            {
                // Overwriting...
                if (overwrite
                    && File.Exists(destPath))
                {
                    File.Delete(destPath);
                }
            }

            // Fire call to windows api
            if (!CreateSymbolicLink(destPath, sourcePath, (uint)(Directory.Exists(sourcePath) ? 1 : 0)))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Creates a shortcut.
        /// </summary>
        public static void CreateShortcut(string shortcutpath, string target, string arguments, string description, string iconpath)
        {
            ArgumentChecker.CheckNotNull(shortcutpath, "shortcutpath");
            ArgumentChecker.CheckNotNull(target, "target");

            // Uses the Windows Script Host COM object (late bound); the shortcut file is written only by Save.
            dynamic wshell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = wshell.CreateShortcut(shortcutpath);

            shortcut.TargetPath = target;
            // Empty optional values are skipped so the defaults of the shortcut remain.
            if (!string.IsNullOrEmpty(arguments))
            {
                shortcut.Arguments = arguments;
            }
            if (!string.IsNullOrEmpty(description))
            {
                shortcut.Description = description;
            }
            if (!string.IsNullOrEmpty(iconpath))
            {
                shortcut.IconLocation = iconpath;
            }

            shortcut.Save();
        }
    }

}
