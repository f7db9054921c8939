/*
 * Stands for an entry whose metadata could not be read: it keeps the path, the entry type and the
 * exception, and reports empty attributes, length -1 and no checksum, so FillLevel shows little
 * beyond the path.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    [Serializable]
    internal sealed class ErrorFileInfo : AbstractFileInfo
    {
        private readonly Exception error;
        private static readonly IFileAttributes NO_FILE_ATTRIBUTES = new FileAttributes();

        public ErrorFileInfo(FileType fileType, string path, Exception error)
            : base(fileType, path)
        {
            ArgumentChecker.CheckNotNull(error, "error");
            this.error = error;
        }

        public override IFileAttributes Attributes { get { return NO_FILE_ATTRIBUTES; } }

        public override bool HasError { get { return true; } }

        public override Exception Error { get { return error; } }

        public override long Length { get { return -1; } }

        /// <summary>
        /// A checksum set here is dropped, so CopyChecksumFrom only changes Extended on this
        /// record.
        /// </summary>
        public override byte[] Checksum
        {
            get { return null; }
            set { }
        }

        public override IFileInfo CopyTo(string path)
        {
            return new ErrorFileInfo(FileType, path, error);

        }

        /// <summary>
        /// Copies carry the same exception; target and stream arguments are dropped.
        /// </summary>
        public override IFileInfo CopyTo(FileType fileType, string path, params string[] targetPaths)
        {
            return new ErrorFileInfo(fileType, path, error);
        }

        public override IFileInfo CopyToWithStreams(FileType fileType, string path, params string[] streamNames)
        {
            return new ErrorFileInfo(fileType, path, error);
        }
    }
}
