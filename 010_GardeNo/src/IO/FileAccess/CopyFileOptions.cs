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

        /// <summary>Engine name of <see cref="Async"/>.</summary>
        Asynchronous = Async,

        /// <summary>Verify the data through the checksum calculated while reading or writing (engine name of <see cref="CalculateChecksum"/>).</summary>
        Verify = CalculateChecksum,

        /// <summary>Set the attributes and file times of the source on the target.</summary>
        SetFileAttributesAndTime = 0x10,

        /// <summary>Make sure the target gets the file times of the source.</summary>
        EnsureFileTimes = 0x20,

        /// <summary>Read or write the blocks of a file in parallel.</summary>
        Parallel = 0x40,

        /// <summary>Work with the lowest privileges: access denied while applying attributes is only a warning.</summary>
        LowestPriviledges = 0x80,

        /// <summary>The files are encrypted (EFS) files.</summary>
        EncryptedFiles = 0x400,

        /// <summary>Shred files already present as hard links may be replaced.</summary>
        OverwriteShredsHardlink = 0x4000,

        /// <summary>Stop at the first error instead of going on with the remaining parts.</summary>
        StopOnError = 0x8000,

        /// <summary>Ask the target to compress the file.</summary>
        EnableCompression = 0x10000,

        /// <summary>Ask the target not to compress the file.</summary>
        DisableCompression = 0x20000,

        /// <summary>The read is done to write index information (checksums).</summary>
        WriteIndexInformation = 0x40000,

        /// <summary>The file lies on read-only media.</summary>
        FileIsOnReadOnlyMedia = 0x80000,

        // Names the engine's workers use for the members above.
        Recursive = CopyAttributes,
        EnableAsyncIO = Async,
        NoBuffering = Unbuffered,
        EnableSecurityAttributes = CopySecurity,
        GenerateChecksum = CalculateChecksum,
        AdjustCreationTime = EnsureFileTimes,
        OverrideAndLeaveReadOnly = Overwrite,
        AssumeExists = Overwrite,
    }
}
