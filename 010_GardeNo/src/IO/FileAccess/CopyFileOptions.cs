using System;
using GardeNo.Utilities.Extensions;

namespace GardeNo.IO.FileAccess {
    /// <summary>
    /// The type of source.
    /// </summary>
    [Flags]
    public enum CopyFileOptions {
        /// <summary>
        /// No options specified. This is default file copy procedure and is equal to the method <see cref="System.IO.File.Copy(string,string)"/>.
        /// </summary>
        None = 0,

        /// <summary>
        /// Copy the attributes of the file.
        /// </summary>
        CopyAttributes = 1,

        /// <summary>
        /// Copy only the security permissions of the file.
        /// </summary>
        CopySecurity = 2,

        /// <summary>
        /// Copy the file asynchronous. Asynchronous mean to do file copy as a task and in background and therefore the programm continue without waiting to end of task.
        /// https://stackoverflow.com/questions/11289654/multi-threaded-file-copy
        /// </summary>
        /// <see cref="T:GardeNo.Utilities.AsyncTaskExecutor"/>
        Async = 4,

        /// <summary>
        /// Copy a file doesn't use the Windows cache function.
        /// </summary>
        Unbuffered = 8,

        /// <summary>
        /// Copy only the alternative data streams of the file.
        /// </summary>
        AlternativeStreams = 0x100,

        /// <summary>
        /// Copy the alternative data streams of the file under a renamed stream name.
        /// </summary>
        AlternativeStreamRenamed = 0x200,

        /// <summary>
        /// Calculate the MD5 checksum of the whole file while copying.
        /// </summary>
        CalculateChecksum = 0x800,

        /// <summary>
        /// If the destination file exist, it is replaced when permissions allow it.
        /// </summary>
        Overwrite = 0x1000,

        /// <summary>
        /// Copy file directly on destination even if it is in use.
        /// </summary>
        OverwriteDirect = 0x3000,
    }
}
