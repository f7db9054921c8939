using System;
using System.IO;
using GardeNo.Utilities;

using GardeNo.IO.FileInfo;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.IO.FileAccess;

namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    /// <summary>
    /// Reusable walk record. The file type and the entering flag decide whether the item is a file,
    /// a directory being entered or a directory being finished.
    /// </summary>
    internal sealed class FileIteratorFileInfo : FileIteratorFileInfoBase
    {
        private IFileInfo fileInfo;
        private String name;
        /// <summary>
        /// A fresh record defaults to entering a directory, which matches the state after Reset.
        /// </summary>
        private IteratedFileType iteratedFileType = IteratedFileType.EnteringDirectory;
        private Int32 directory_depth;
        private Exception scanError;

        public FileIteratorFileInfo()
        {
            Reset();
        }

        public FileIteratorFileInfo(IFileInfo e, String name, Boolean isEntering, Int32 directory_depth,
            Exception scanError = null)
        {
            Initialize(e, name, isEntering, directory_depth, scanError);
        }

        public void Initialize(IFileInfo e, String name, Boolean isEntering, Int32 directory_depth,
            Exception scanError)
        {
            ArgumentChecker.CheckNotNull(e, nameof(e));
            ArgumentChecker.CheckNotNull(name, nameof(name));

            this.name = name;
            fileInfo = e;
            iteratedFileType = e.FileType.IsFile()
                ? IteratedFileType.File
                : isEntering
                    ? IteratedFileType.EnteringDirectory
                    : IteratedFileType.FinishingDirectory;
            this.directory_depth = directory_depth;
            this.scanError = scanError;
        }

        public void RefreshFileInfo(IFileInfo e)
        {
            ArgumentChecker.CheckNotNull(e, nameof(e));
            // The entering state is kept from the old info, so a refresh never moves a directory
            // between its entering and finishing passes.
            var isEntering = IsEntering;
            fileInfo = e;
            iteratedFileType = e.FileType.IsFile()
                ? IteratedFileType.File
                : isEntering
                    ? IteratedFileType.EnteringDirectory
                    : IteratedFileType.FinishingDirectory;
        }

        public void SetFinishingDirectory()
        {
            // Has no effect for files. It requires fileInfo to be set, so it must not be called
            // after Reset.
            if (!fileInfo.FileType.IsDirectory())
                return;
            iteratedFileType = IteratedFileType.FinishingDirectory;
        }

        public void Reset()
        {
            fileInfo = null;
            name = null;
            iteratedFileType = IteratedFileType.EnteringDirectory;
            directory_depth = 0;
            scanError = null;
        }

        public override IFileInfo FileInfo
        {
            get { return fileInfo; }
        }

        public override IteratedFileType IteratedFileType
        {
            get { return iteratedFileType; }
        }

        public override Int32 DirectoryDepth
        {
            get { return directory_depth; }
        }

        public override Exception ScanError
        {
            get { return scanError; }
        }

        public override String Name
        {
            get { return name; }
        }
    }

    internal sealed class FileIteratorHashtableKeyHashGenerator
    {
        /// <summary>
        /// 32-bit FNV-1a hash of the UTF-16 chars, using unchecked wrapping multiply. Null gives 0
        /// and an empty string gives the offset basis.
        /// </summary>
        internal static UInt32 CreatePathHashCode(String text)
        {
            UInt32 hash = 0;

            if (text != null)
            {
                hash = 2166136261;
                for (Int32 i = 0; i < text.Length; i++)
                    hash = (text[i] ^ hash)*16777619;
            }

            return hash;
        }
    }
}
