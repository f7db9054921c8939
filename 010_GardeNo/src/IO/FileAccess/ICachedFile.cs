using System;
using System.IO;
using GardeNo.Utilities;

namespace GardeNo.IO.FileAccess {
    /// <summary>
    /// Local operation at remote file or by default-designed local file and automatic update of remote file.
    /// </summary>
    public interface ICachedFile : IDisposable {
        /// <summary>
        /// Path to remote file that is to cache as local file. Update proceedings uses this path.
        /// </summary>
        String SourcePath { get; }

        /// <summary>
        /// Path to the local cached file. This file might be updated in background and cache is deleted after close. 
        /// This path may be identical to <see cref="SourcePath"/> if caching is not used.
        /// </summary>
        String OpenFilePath { get; }

        /// <summary>
        /// The operating input/ output stream, representation of the underlying file.
        /// You may do synchronous and asynchronous read and write accesses which are asynchronously propagated to the underlying file if it is accessed by <see cref="String"/> path.
        /// </summary>
        FileStream Stream { get; }

        /// <summary>
        /// If file content should be cached because remote file is slow on access.
        /// If this is <code>true</code> then <see cref="Download"/> and <see cref="Upload"/> is proceeded. 
        /// If this is <code>false</code> then file is open on remote system and all changes are written immediately.
        /// </summary>
        Boolean IsCached { get; }

        /// <summary>
        /// Remote file had been open for access.
        /// </summary>
        Boolean IsOpen { get; }

        /// <summary>
        /// Remote file had not been deleted and file exists whatsoever.
        /// </summary>
        Boolean Exists { get; }

        /// <summary>
        /// Remote file size in bytes.
        /// </summary>
        Int64 FileSize { get; }

        /// <summary>
        /// Download file from server.
        /// </summary>
        void Download(Func<Int64, Int64, bool> workedCallback = null);

        /// <summary>
        /// Upload file to server.
        /// </summary>
        void Upload(Boolean deleteCache = true, Func<Int64, Int64, bool> workedCallback = null);

        /// <summary>
        /// Open remote file for access.
        /// </summary>
        /// <param name="fileShare">Default is <see cref="FileShare.None"/> for exclusive access. Use other options in case of parallel accesses.</param>
        /// <returns>
        /// <para>1. <see cref="FileStream"/> opened of local file for read/write access and access to local file stream by <see cref="ICachedFile.Stream"/></para>
        /// <para>2. or <see cref="FileStream"/> opened for read/write access of remote file with access to remote file stream by <see cref="ICachedFile.Stream"/></para>
        /// </returns>
        FileStream OpenRead(FileShare fileShare = FileShare.None);

        /// <summary>
        /// Open/ truncate/ create remote file for write access.
        /// </summary>
        /// <param name="fileMode">Default is truncating or creating file.</param>
        /// <param name="fileAccess">Default is write access.</param>
        /// <param name="share">Default is <see cref="FileShare.None"/> for exclusive access.</param>
        /// <returns>
        /// <para>1. <see cref="FileStream"/> opened of local file for read/write access and access to local file stream by <see cref="ICachedFile.Stream"/></para>
        /// <para>2. or <see cref="FileStream"/> opened for write access of remote file with access to remote file stream by <see cref="ICachedFile.Stream"/></para>
        /// </returns>
        FileStream OpenWrite(FileMode fileMode = FileMode.Create, System.IO.FileAccess fileAccess = System.IO.FileAccess.Write, FileShare share = FileShare.None);

        /// <summary>
        /// Close file for access. <see cref="IDisposable.Dispose"/> is proceeded too. In case of <see cref="IsCached"/> file is uploaded.
        /// </summary>
        /// <returns>
        /// <para>1. <code>false</code> if <see cref="ICachedFile.Stream"/> property is <code>null</code>, then file must be opened first</para>
        /// <para>2. but <code>true</code> if file is open and closed normally in any other cases, even if remote file access failed.</para>
        /// </returns>
        Boolean Close();
    }
}
