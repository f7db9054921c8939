namespace GardeNo.HardlinkBackup.Engine.IO.Access
{
    using System.Security.AccessControl;
    using GardeNo.Progress;
    using GardeNo.IO.FileAccess;
    using GardeNo.HardlinkBackup.Engine.IO.Common;

    /// <summary>
    /// The file access class is able to write and read files in blocks, using callback functions.
    /// </summary>
    public interface IFileAccessBlockReadWrite : IFileAccessInfoRead, IFileAccessBasic
    {
        #region Public Methods

        CopyResult BlockReadFile(string sourceFile, int blockSize, CopyFileOptions copyFileOptions, BlockReadOperationDelegate blockReadOperation, int maxDegreeOfParallelism = 1, IProgressMonitor progressMonitor = null);

        CopyResult BlockWriteFile(IFileSystemEntryInfo target, CopyFileOptions copyFileOptions, GetBlockOperationDelegate getBlockOperation, long fileSize = -1, IProgressMonitor progressMonitor = null);

        #endregion Public Methods
    }
}
