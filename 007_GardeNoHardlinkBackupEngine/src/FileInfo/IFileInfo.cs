namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    using GardeNo.IO;
    using GardeNo.Progress;
    using System;
    using System.IO;
    using System.Security.AccessControl;

    /// <summary>
    /// Holds information about a single file, directory or symbolic link.
    /// The information is available at different level of detail.
    /// </summary>
    public interface IFileInfo : IComparable<IFileInfo>
    {
        #region Properties

        string FilePath { get; }

        string FileName { get; }

        string DirectoryPath { get; }

        FileType FileType { get; }

        IFileAttributes Attributes { get; }

        /// <summary>
        /// Signalizes an error occured!
        /// </summary>
        bool HasError { get; }

        /// <summary>
        /// In case of error's the exception. 
        /// See class <see cref="ErrorFileInfo"/>.
        /// </summary>
        Exception Error { get; }

        /// <summary>
        /// Length of regular file.
        /// </summary>
        long Length { get; }

        byte[] Checksum { get; set; }

        string ChecksumAsString { get; set; }

        string[] AlternativeDataStreamNames { get; }

        string[] AlternativeDataStreamFilePaths { get; }

        string[] TargetPaths { get; }

        object Extended { get; set; }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Converts pointer of extended property to type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        T GetExtended<T>();

        /// <summary>
        /// Gets level of detail of information available.
        /// </summary>
        FileInfoFillLevel FillLevel { get; }

        /// <summary>
        /// Checks, if given filter is set or included in the defined filter.
        /// </summary>
        /// <param name="fillLevel"></param>
        /// <returns></returns>
        bool IsFillLevelAtLeast(FileInfoFillLevel fillLevel);

        IFileInfo CopyTo(string path);

        IFileInfo CopyTo(FileType fileType, string path, params string[] targetPaths);

        IFileInfo CopyToWithStreams(FileType fileType, string path, params string[] streamNames);

        void CopyChecksumFrom(IFileInfo source);
        #endregion Public Methods
    }

    public interface IInnerFilesFilter
    {
        /// <summary>
        /// Maps the reference target path of indexes or links from the original
        /// source path to the inner target path.
        /// </summary>
        /// <param name="referenceTaregetPath"></param>
        /// <param name="sourcePaths"></param>
        /// <param name="isDirectory"></param>
        string[] GetInnerTargetFilePaths(string referenceTaregetPath, string[] sourcePaths, bool isDirectory = false);
    }
}
