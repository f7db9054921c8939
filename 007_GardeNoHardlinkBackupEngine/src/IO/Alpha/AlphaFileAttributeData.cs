/*
 * Reads a file's or directory's attributes, UTC timestamps and access control lists from disk
 * through AlphaFS, and later writes them onto a target such as a copy. ReadFile and ReadDirectory
 * set IsDirectory, optionally fetch the security object, then share ReadFileBody for attributes
 * and timestamps. Write skips timestamps still at NO_FILETIME, checks written times with
 * CompareFileTimes, then sets attributes and finally access control. Most failures become warnings
 * through AddWarning rather than exceptions, so callers must read Warnings after each call.
 * Unauthorized access on the first entry lookup, a failing SetAttributes and, unless
 * unauthroizedAccessAsWarning is set, unauthorized access while writing ACLs still propagate.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using Alphaleonis.Win32.Filesystem;
using GardeNo.Utilities;
using FileAttributes = System.IO.FileAttributes;

namespace GardeNo.HardlinkBackup.Engine.IO.Alpha
{
    /// <summary>
    /// Metadata about a file or directory
    /// </summary>
    public partial class AlphaFileAttributeData : FileAttributeData
    {
        /// <summary>
        /// Convenience constant for a 'invalid' file or directory date, because <see cref="DateTime.MinValue"/> won't work.
        /// </summary>
        public static readonly DateTime NO_FILETIME = new DateTime(1700,1,1);


        /// <summary>
        /// Initializes an empty instance of <see cref="AlphaFileAttributeData"/> class
        /// </summary>
        public AlphaFileAttributeData()
        {
            // After Clear the instance holds no warnings, no security, zero attributes and all
            // three timestamps equal to one local DateTime.Now reading, so a Write without a prior
            // read would stamp that moment onto the target.
            Clear();
        }


        /// <summary>
        /// Copy contructor.
        /// </summary>
        /// <param name="isDirectory"></param>
        /// <param name="copyFrom"></param>
        public AlphaFileAttributeData(bool isDirectory, IFileAttributeData copyFrom)
            : base(isDirectory, copyFrom)
        {
        }


        /// <summary>
        /// Reads parameters from an existing file.
        /// </summary>
        /// <param name="sourcePath"> </param>
        /// <param name="attributes">Read file attributes?</param>
        /// <param name="creationDate">Read creation date?</param>
        /// <param name="modificationDate">Read modification date?</param>
        /// <param name="lastAccessDate">Read last access date?</param>
        /// <param name="securityInfo">Read file system security access control lists?</param>
        /// <exception cref="IOException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        public void ReadFile(string sourcePath, bool attributes, bool creationDate, bool modificationDate, bool lastAccessDate, bool securityInfo)
        {
            // The flag is set before anything else because Write later picks the File or Directory
            // calls, and the FileSecurity or DirectorySecurity cast, from it; reading a file into
            // an instance that held a directory switches it to file mode.
            IsDirectory = false;

            if (securityInfo)
            {
                try
                {
                    // COPY_ACL_SECTIONS reads access, owner and group together; the FileSecurity
                    // obtained here is what the FileSecurity property later hands to Write.
                    FileSystemSecurity = Alphaleonis.Win32.Filesystem.File.GetAccessControl(sourcePath, COPY_ACL_SECTIONS);
                }
                catch (Exception x)
                {
                    // A failed read leaves security null and only adds a warning; the attribute
                    // and timestamp read below still runs, and a later Write with securityInfo
                    // records an illegal-state warning instead of applying anything.
                    FileSystemSecurity = null;
                    AddWarning(new ArgumentException(string.Format(SIR.File_Read_Security_Info_FAILED,
                                                                   PathUtilities.GetShortPath(sourcePath)), x));
                }
            }

            ReadFileBody(sourcePath, attributes, creationDate, modificationDate, lastAccessDate);
        }


        /// <summary>
        /// Reads parameters from an existing directory.
        /// </summary>
        /// <param name="sourcePath"> </param>
        /// <param name="attributes">Read file attributes?</param>
        /// <param name="creationDate">Read creation date?</param>
        /// <param name="modificationDate">Read modification date?</param>
        /// <param name="lastAccessDate">Read last access date?</param>
        /// <param name="securityInfo">Read file system security access control lists?</param>
        /// <exception cref="IOException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        public void ReadDirectory(string sourcePath, bool attributes, bool creationDate, bool modificationDate, bool lastAccessDate, bool securityInfo)
        {
            // Directory mode makes Write use the Directory timestamp and ACL calls and the
            // DirectorySecurity cast.
            IsDirectory = true;

            if (securityInfo)
            {
                try
                {
                    // The DirectorySecurity returned here is the only kind the DirectorySecurity
                    // property yields, so a directory's ACL reaches Write through this method or
                    // through the SDDL setter while IsDirectory is true.
                    FileSystemSecurity = Alphaleonis.Win32.Filesystem.Directory.GetAccessControl(sourcePath, COPY_ACL_SECTIONS);
                }
                catch (Exception x)
                {
                    FileSystemSecurity = null;
                    AddWarning(new ArgumentException(string.Format(SIR.Directory_Read_Security_Info_FAILED,
                                                                   PathUtilities.GetShortPath(sourcePath)), x));
                }
            }

            ReadFileBody(sourcePath, attributes, creationDate, modificationDate, lastAccessDate);
        }


        /// <summary>
        /// Reads parameters from a file or directory.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="attributes">Read file attributes?</param>
        /// <param name="creationDate">Read creation date?</param>
        /// <param name="modificationDate">Read modification date?</param>
        /// <param name="lastAccessDate">Read last access date?</param>
        private void ReadFileBody(string sourcePath, bool attributes, bool creationDate, bool modificationDate, bool lastAccessDate)
        {
            // All requested values come from one entry lookup. The long-path form is tried first;
            // on most failures one alternative path is tried, and if that fails as well the
            // instance gets placeholder values and the method returns early.
            FileSystemEntryInfo entryInfo = null;
            try
            {
                entryInfo = Alphaleonis.Win32.Filesystem.File.GetFileSystemEntryInfo(PathUtilities.GetLongPath(sourcePath), PathFormat.LongFullPath);
            }
            catch (UnauthorizedAccessException)
            {
                // Access denial is not retried with another path form but passes straight to the
                // caller of ReadFile or ReadDirectory.
                throw;
            }
            catch (Exception exception)
            {
                try
                {
                    // The alternative depends on the path: a global-root path is replaced by its
                    // origin path from ShadowCopyLocations, any other path is retried as returned
                    // by PathUtilities.GetShortPath with the plain FullPath format.
                    if (PathUtilities.IsGlobalRootPath(sourcePath))
                        // It's a shadow directory - get the real directory, cause windows sometimes refuses to recognize access date attribute from shadow folders.
                        entryInfo = Alphaleonis.Win32.Filesystem.File.GetFileSystemEntryInfo(ShadowCopyLocations.GetOriginPathForShadowPath(sourcePath), PathFormat.LongFullPath);
                    else
                        // Retry with short path.
                        entryInfo = Alphaleonis.Win32.Filesystem.File.GetFileSystemEntryInfo(PathUtilities.GetShortPath(sourcePath), PathFormat.FullPath);
                }
                catch
                {
                    // The warning wraps the exception of the first lookup; the exception of the
                    // alternative attempt is discarded.
                    AddWarning(new ArgumentException(string.Format(SIR.ReadFileBody_FAILED, PathUtilities.GetShortPath(sourcePath)), exception));

                    // Error retreiving alternative file attributes. Write sane defaults. 
                    Attributes = FileAttributes.Normal;
                    // NO_FILETIME in all three timestamps makes a later Write skip them, so these
                    // placeholders never reach the target; Attributes set to Normal is still
                    // written if Write is asked for attributes.
                    CreationTime = NO_FILETIME;
                    ModificationTime = NO_FILETIME;
                    AccessTime = NO_FILETIME;

                    // Returning here skips the flag checks below, so all four values are
                    // overwritten even where their flag was false.
                    return;
                }
            }

            // From here each value is overwritten only when its flag is set; an unset flag keeps
            // whatever Clear, a constructor or an earlier read left.
            if (attributes)
                Attributes = entryInfo.Attributes;

            if (creationDate)
            {
                try
                {
                    // The UTC form is stored, matching the UTC setters that Write uses.
                    CreationTime = entryInfo.CreationTimeUtc;
                }
                catch (Exception x)
                {
                    // Only this timestamp falls back to NO_FILETIME, which Write then skips; the
                    // modification and access times are still read.
                    CreationTime = NO_FILETIME; 
                    AddWarning(new ArgumentException(string.Format(SIR.ReadFileBody_Error_Creation_FAILED, PathUtilities.GetShortPath(sourcePath)), x));
                }
            }

            if (modificationDate)
            {
                try
                {
                    ModificationTime = entryInfo.LastWriteTimeUtc;
                }
                catch (Exception x)
                {
                    ModificationTime = NO_FILETIME; 
                    AddWarning(new ArgumentException(string.Format(SIR.ReadFileBody_Error_Modification_FAILED, PathUtilities.GetShortPath(sourcePath)), x));
                }
            }

            if (lastAccessDate)
            {
                try
                {
                    AccessTime = entryInfo.LastAccessTimeUtc;
                }
                catch (Exception x)
                {
                    AccessTime = NO_FILETIME; 
                    AddWarning(new ArgumentException(string.Format(SIR.ReadFileBody_Error_Access_FAILED, PathUtilities.GetShortPath(sourcePath)), x));
                }
            }
        }


        /// <summary>
        /// Writes parameters to an existing file or directory.
        /// </summary>
        /// <param name="targetPath">Path of target file or directory.</param>
        /// <param name="attributes">Write file attributes?</param>
        /// <param name="creationDate">Write creation date?</param>
        /// <param name="modificationDate">Write modification date?</param>
        /// <param name="lastAccessDate">Write last access date?</param>
        /// <param name="securityInfo">Write access control list?</param>
        /// <param name="ignoreCreationTime">Ignore non writable creation time.</param>
        /// <param name="unauthroizedAccessAsWarning"><see langword="true"/> to add an <see cref="UnauthorizedAccessException"/> as warning, otherwise <see langword="false"/> to throw it.</param>
        /// <exception cref="IOException"/>
        /// <exception cref="UnauthorizedAccessException"/>
        public void Write(string targetPath, bool attributes, bool creationDate, bool modificationDate, bool lastAccessDate, bool securityInfo, bool unauthroizedAccessAsWarning = false, bool ignoreCreationTime = false)
        {
            // First check if there are no writable values set.
            if (creationDate)
            {
                // Equals is exact here rather than the tolerant CompareFileTimes, so only the
                // exact NO_FILETIME placeholder disables a timestamp; clearing the local flag also
                // routes a partial set away from the combined path below.
                if (CreationTime.Equals(NO_FILETIME))
                    creationDate = false;
            }

            if (modificationDate)
            {
                if (ModificationTime.Equals(NO_FILETIME))
                    modificationDate = false;
            }

            if (lastAccessDate)
            {
                if (AccessTime.Equals(NO_FILETIME))
                    lastAccessDate = false;
            }

            // Optimization for when we're processing the same operation all 3 times.
            if (creationDate && modificationDate && lastAccessDate)
            {
                // All three timestamps go through one call, and the values read back afterwards
                // decide whether the per-timestamp retry below is needed.
                try
                {
                    if (IsDirectory)
                        Alphaleonis.Win32.Filesystem.Directory.SetTimestampsUtc(targetPath, CreationTime, AccessTime, ModificationTime);
                    else
                        Alphaleonis.Win32.Filesystem.File.SetTimestampsUtc(targetPath, CreationTime, AccessTime, ModificationTime);

                    // CreationTime on a read-only file is bugged. Reset it here.
                    var newWriteTime = Alphaleonis.Win32.Filesystem.File.GetCreationTimeUtc(targetPath);
                    var newModificationTime = Alphaleonis.Win32.Filesystem.File.GetLastWriteTimeUtc(targetPath);
                    var newAccessTime = Alphaleonis.Win32.Filesystem.File.GetLastAccessTimeUtc(targetPath);

                    // A mismatch means more than one second apart. The creation check passes when
                    // the read-back creation time matches either the expected creation or
                    // modification time, and is skipped with ignoreCreationTime; access and
                    // modification are always checked. Example: expected creation 08:00:00 and
                    // modification 09:30:00, read-back creation 09:30:00.4, gives 0 against the
                    // modification time, so no retry happens.
                    if ((CompareFileTimes(newWriteTime, CreationTime) != 0 && CompareFileTimes(newWriteTime, ModificationTime) != 0 && !ignoreCreationTime)
                        || CompareFileTimes(newAccessTime, AccessTime) != 0 || CompareFileTimes(newModificationTime, ModificationTime) != 0)
                    {
                        // The retry sets each timestamp separately through System.IO and addresses
                        // the target by its short path form.
                        if (IsDirectory)
                        {
                            System.IO.Directory.SetCreationTimeUtc(PathUtilities.GetShortPath(targetPath), CreationTime);
                            System.IO.Directory.SetLastWriteTimeUtc(PathUtilities.GetShortPath(targetPath), ModificationTime);
                            System.IO.Directory.SetLastAccessTimeUtc(PathUtilities.GetShortPath(targetPath), AccessTime);
                        }
                        else
                        {
                            System.IO.File.SetCreationTimeUtc(PathUtilities.GetShortPath(targetPath), CreationTime);
                            System.IO.File.SetLastWriteTimeUtc(PathUtilities.GetShortPath(targetPath), ModificationTime);
                            System.IO.File.SetLastAccessTimeUtc(PathUtilities.GetShortPath(targetPath), AccessTime);
                        }

                        // Try again, with .Net framework code, because sometimes this throws no error like with network drives. Unbelievable!
                        newWriteTime = Alphaleonis.Win32.Filesystem.File.GetCreationTimeUtc(targetPath);
                        newModificationTime = Alphaleonis.Win32.Filesystem.File.GetLastWriteTimeUtc(targetPath);
                        newAccessTime = Alphaleonis.Win32.Filesystem.File.GetLastAccessTimeUtc(targetPath);

                        if ((CompareFileTimes(newWriteTime, CreationTime) != 0 && CompareFileTimes(newWriteTime, ModificationTime) != 0 && !ignoreCreationTime)
                            || CompareFileTimes(newAccessTime, AccessTime) != 0 || CompareFileTimes(newModificationTime, ModificationTime) != 0)
                        {
                            // A warning is built only when the retry still mismatches; each
                            // timestamp is then re-read and reported on its own rather than
                            // through the combined condition.
                            var warningMessage = new System.Text.StringBuilder(TIMESTAMP_SET_FAILED);

                            newWriteTime = Alphaleonis.Win32.Filesystem.File.GetCreationTimeUtc(targetPath);
                            // hasError only decides whether TIMESTAMP_SPACER goes before the next
                            // part; once this branch runs the warning is added regardless.
                            bool hasError = false;
                            if (CompareFileTimes(newWriteTime, CreationTime) != 0 && !ignoreCreationTime)
                            {
                                // The expected value and the value found on disk are passed as the
                                // two format arguments.
                                warningMessage.Append(string.Format(TIMESTAMP_M1_CREATED, CreationTime, newWriteTime));
                                hasError = true;
                            }

                            newWriteTime = Alphaleonis.Win32.Filesystem.File.GetLastWriteTimeUtc(targetPath);
                            if (CompareFileTimes(newWriteTime, ModificationTime) != 0)
                            {
                                if (hasError)
                                    warningMessage.Append(TIMESTAMP_SPACER);
                                warningMessage.Append(string.Format(TIMESTAMP_M2_MODIFIED, ModificationTime, newWriteTime));
                                hasError = true;
                            }

                            newWriteTime = Alphaleonis.Win32.Filesystem.File.GetLastAccessTimeUtc(targetPath);
                            if (CompareFileTimes(newWriteTime, AccessTime) != 0)
                            {
                                if (hasError)
                                    warningMessage.Append(TIMESTAMP_SPACER);
                                warningMessage.Append(string.Format(TIMESTAMP_M3_ACCESSED, AccessTime, newWriteTime));
                                hasError = true;
                            }

                            // The path suffix is appended last, after whichever timestamp parts
                            // were added.
                            warningMessage.Append(string.Format(TIMESTAMP_OF_SRC, PathUtilities.GetShortPath(targetPath)));
                            AddWarning(new ArgumentException(warningMessage.ToString()));
                        }
                    }
                }
                catch (Exception x)
                {
                    // Any exception in the combined path, including one from the System.IO retry,
                    // becomes a single warning for all three timestamps; no per-timestamp fallback
                    // follows.
                    AddWarning(new ArgumentException(string.Format(SET_TIMESTAMPS_OF_SRC_FAILED, PathUtilities.GetShortPath(targetPath)), x));
                }
            }
            else
            {
                // Each requested timestamp is set, read back and reported on its own here, so a
                // failure on one does not stop the others.
                if (creationDate)
                {
                    try
                    {
                        bool ok;
                        if (IsDirectory)
                        {
                            Alphaleonis.Win32.Filesystem.Directory.SetCreationTimeUtc(targetPath, CreationTime);
                            ok = !(CompareFileTimes(Alphaleonis.Win32.Filesystem.Directory.GetCreationTimeUtc(targetPath), CreationTime) != 0);
                        }
                        else
                        {
                            Alphaleonis.Win32.Filesystem.File.SetCreationTimeUtc(targetPath, CreationTime);
                            // For files a creation time within one second counts as written, and
                            // ignoreCreationTime makes any result count.
                            ok = !(CompareFileTimes(Alphaleonis.Win32.Filesystem.File.GetCreationTimeUtc(targetPath), CreationTime) != 0 && !ignoreCreationTime);
                        }

                        // With ignoreCreationTime a mismatch stays silent, though exceptions below
                        // are still recorded.
                        if (!ok && !ignoreCreationTime)
                            AddWarning(new ArgumentException(string.Format(SET_TIMESTAMP_M1_SRC_FAILED, PathUtilities.GetShortPath(targetPath))));
                    }
                    catch (ArgumentOutOfRangeException x)
                    {
                        // An ArgumentOutOfRangeException gets a message that also carries the
                        // rejected value; every other exception gets the generic creation-time
                        // message.
                        AddWarning(new ArgumentException(string.Format(CREATED_IS_OUT_OF_RANGE, PathUtilities.GetShortPath(targetPath), CreationTime), x));
                    }
                    catch (Exception x)
                    {
                        AddWarning(new ArgumentException(string.Format(SET_TIMESTAMP_M1_SRC_FAILED, PathUtilities.GetShortPath(targetPath)), x));
                    }
                }

                if (modificationDate)
                {
                    try
                    {
                        bool ok;
                        if (IsDirectory)
                        {
                            Alphaleonis.Win32.Filesystem.Directory.SetLastWriteTimeUtc(targetPath, ModificationTime);
                            ok = !(CompareFileTimes(Alphaleonis.Win32.Filesystem.Directory.GetLastWriteTimeUtc(targetPath), ModificationTime) != 0);
                        }
                        else
                        {
                            Alphaleonis.Win32.Filesystem.File.SetLastWriteTimeUtc(targetPath, ModificationTime);
                            // Same one-second read-back check as for the creation time, but
                            // without any ignore option.
                            ok = !(CompareFileTimes(Alphaleonis.Win32.Filesystem.File.GetLastWriteTimeUtc(targetPath), ModificationTime) != 0);
                        }

                        if (!ok)
                            AddWarning(new ArgumentException(string.Format(SET_TIMESTAMP_M2_SRC_FAILED, PathUtilities.GetShortPath(targetPath))));
                    }
                    catch (ArgumentOutOfRangeException x)
                    {
                        AddWarning(new ArgumentException(string.Format(MODIFIED_IS_OUT_OF_RANGE, PathUtilities.GetShortPath(targetPath), ModificationTime), x));
                    }
                    catch (Exception x)
                    {
                        AddWarning(new ArgumentException(string.Format(SET_TIMESTAMP_M2_SRC_FAILED, PathUtilities.GetShortPath(targetPath)), x));
                    }
                }

                if (lastAccessDate)
                {
                    try
                    {
                        bool ok;
                        if (IsDirectory)
                        {
                            Alphaleonis.Win32.Filesystem.Directory.SetLastAccessTimeUtc(targetPath, AccessTime);
                            ok = !(CompareFileTimes(Alphaleonis.Win32.Filesystem.Directory.GetLastAccessTimeUtc(targetPath), AccessTime) != 0);
                        }
                        else
                        {
                            Alphaleonis.Win32.Filesystem.File.SetLastAccessTimeUtc(targetPath, AccessTime);
                            ok = !(CompareFileTimes(Alphaleonis.Win32.Filesystem.File.GetLastAccessTimeUtc(targetPath), AccessTime) != 0);
                        }

                        if (!ok)
                            AddWarning(new ArgumentException(string.Format(SET_TIMESTAMP_M3_SRC_FAILED, PathUtilities.GetShortPath(targetPath))));
                    }
                    catch (ArgumentOutOfRangeException x)
                    {
                        AddWarning(new ArgumentException(string.Format(ACCESSED_IS_OUT_OF_RANGE, PathUtilities.GetShortPath(targetPath), AccessTime), x));
                    }
                    catch (Exception x)
                    {
                        AddWarning(new ArgumentException(string.Format(SET_TIMESTAMP_M3_SRC_FAILED, PathUtilities.GetShortPath(targetPath)), x));
                    }
                }
            }

            // Set in file attributes last (so we can set readonly after we already have written the data).
            if (attributes)
                Alphaleonis.Win32.Filesystem.File.SetAttributes(targetPath, Attributes);

            // Set access control lists
            if (IsDirectory)
            {
                // Access control is handled last; a SetAttributes failure just above is not caught
                // and ends Write before this point.
                if (securityInfo)
                {
                    try
                    {
                        // DirectorySecurity is null when no security was read, the read failed, or
                        // the stored object is a FileSecurity; the IllegalStateException thrown
                        // then is caught below and recorded as a warning.
                        if (DirectorySecurity == null)
                            throw new IllegalStateException(string.Format(SET_DIRSACL_SRC_ILLEGAL_STATE, PathUtilities.GetShortPath(targetPath)));

                        // Access and group are written first and the owner in a separate call
                        // afterwards, so missing rights to change the owner only fail the second
                        // call, after the rules are already applied.
                        Alphaleonis.Win32.Filesystem.Directory.SetAccessControl(targetPath, DirectorySecurity, COPY_ACL_SECTIONS_WITHOUT_OWNER);
                        Alphaleonis.Win32.Filesystem.Directory.SetAccessControl(targetPath, DirectorySecurity, AccessControlSections.Owner);
                    }
                    catch (UnauthorizedAccessException x)
                    {
                        // Unauthorized access is the one failure the caller can choose to receive
                        // as an exception; every other exception here becomes a warning.
                        if (unauthroizedAccessAsWarning)
                            AddWarning(x);
                        else
                            throw;
                    }
                    catch (Exception x)
                    {
                        AddWarning(x);
                    }
                }
            }
            else
            {
                if (securityInfo)
                {
                    try
                    {
                        // Same sequence as for directories, using the FileSecurity cast, so a
                        // stored DirectorySecurity counts as missing.
                        if (FileSecurity == null)
                            throw new IllegalStateException(string.Format(SET_FILEACL_SRC_ILLEGAL_STATE, PathUtilities.GetShortPath(targetPath)));

                        Alphaleonis.Win32.Filesystem.File.SetAccessControl(targetPath, FileSecurity, COPY_ACL_SECTIONS_WITHOUT_OWNER);
                        Alphaleonis.Win32.Filesystem.File.SetAccessControl(targetPath, FileSecurity, AccessControlSections.Owner);
                    }
                    catch (UnauthorizedAccessException x)
                    {
                        if (unauthroizedAccessAsWarning)
                            AddWarning(x);
                        else
                            throw;
                    }
                    catch (Exception x)
                    {
                        AddWarning(x);
                    }
                }
            }
        }
    }
}
