namespace GardeNo.HardlinkBackup.Engine.IO.Access
{
    using GardeNo.Progress;
    using System.IO;
    using System.Security.AccessControl;

    /// <summary>
    /// Base for advanced file access classes. It provides read, write, delete and move operations.
    /// </summary>
    public interface IFileAccessBasic : IFileAccessBasicRead, IFileAccess
    {
        FileStream Open(string path, FileMode fileMode, FileAccess fileAccess, FileShare share);

        #region Public Methods

        void CreateDirectory(string path);

        void EnsureDirectoryExists(string path);

        /// <summary>
        /// Deletes a file always waiting for the operation to finish..
        /// </summary>
        /// <param name="path"></param>
        /// <param name="progressMonitor"></param>
        void DeleteFile(string path, IProgressMonitor progressMonitor = null);

        /// <summary>
        /// Deletes a Directory always waiting for the operation to finish.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="recursive"></param>
        /// <param name="progressMonitor"></param>
        void DeleteDirectory(string path, bool recursive = false, IProgressMonitor progressMonitor = null);

        void MoveFile(string sourceFile, string targetFile, IProgressMonitor progressMonitor = null);

        CopyResult WriteAllBytes(string targetFile, CopyFileOptions copyFileOptions, byte[] data, int length, IProgressMonitor progressMonitor = null);

        #endregion Public Methods
    }
}
