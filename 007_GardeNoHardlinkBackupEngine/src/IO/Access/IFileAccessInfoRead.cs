namespace GardeNo.HardlinkBackup.Engine.IO.Access
{
    using System.Collections.Generic;

    /// <summary>
    /// Access to the file system, providing methods for enumerating file system entries and retrieving information about them.
    /// </summary>
    public interface IFileAccessInfoRead : IFileAccessBasicRead, IFileAccess
    {
        #region Public Methods

        IEnumerable<IFileSystemEntryInfo> ListFileSystemEntries(string directory, bool includeDirectories, bool includeFiles, bool includeLinks, string searchPattern = null);

        IFileSystemEntryInfo GetFileSystemEntryInfo(string path);

        #endregion Public Methods
    }
}
