namespace GardeNo.IO.FileInfo
{
    using GardeNo.IO.FileAccess;
    using GardeNo.Utilities;

    using System;
    using System.IO;
    using System.Security.AccessControl;

    /// <summary>
    /// A file system record, internal only.
    /// </summary>
    [Serializable]
    internal sealed class FileInfo : AbstractFileInfo
    {
        /// <summary>
        /// The length in byte of the file.
        /// </summary>
        private readonly long length;

        /// <summary>
        /// The checksum associated with this file.
        /// </summary>
        private byte[] checksum;

        /// <summary>
        /// The file attributes.
        /// </summary>
        private readonly FileAttributes attributes = new FileAttributes();

        /// <summary>
        /// Initializes a new instance of the <see cref="FileInfo" /> class.
        /// Used to create hard- and softlink information.
        /// </summary>
        /// <param name="fileType">Type of the file.</param>
        /// <param name="path">The path.</param>
        /// <param name="fileAttributes">The file attributes.</param>
        /// <param name="fileLength">Size in bytes of the file.</param>
        /// <param name="alternativeDataStreams">All stream names of alternate data streams other than the main data stream 'as is'.</param>
        /// <param name="targetPaths">The target paths for symbolic or hard links.</param>
        public FileInfo(
                FileType fileType,
                string path,
                IFileAttributes fileAttributes,
                long fileLength,
                string[] alternativeDataStreams = null,
                params string[] targetPaths)
            : base(fileType, path, alternativeDataStreams, targetPaths)
        {
            // A null source leaves the attributes in their cleared state: zero flags, zero ticks,
            // no descriptor.
            if (fileAttributes != null)
            {
                this.attributes.CopyFrom(fileAttributes);
            }

            // Any negative length is normalised to -1, which stands for an unknown size.
            if (fileLength < 0)
            {
                this.length = -1;
            }
            else
            {
                this.length = fileLength;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileInfo" /> class.
        /// </summary>
        /// <param name="fileType">The file type.</param>
        /// <param name="path">The full path and file name to add.</param>
        /// <param name="fileAttributes">The flags.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        /// <param name="objectSecurity">The security descriptor of the file.</param>
        /// <param name="fileLength">Size in bytes of the file.</param>
        /// <param name="alternativeDataStreams">All stream names of alternate data streams other than the main data stream.</param>
        /// <param name="targetPaths">The target paths for symbolic or hard links.</param>
        /// <exception cref="FormatException">When fileLength is &lt; 0.</exception>
        public FileInfo(
                FileType fileType,
                string path,
                System.IO.FileAttributes fileAttributes,
                DateTime creationTime,
                DateTime modificationTime,
                DateTime accessTime,
                FileSystemSecurity objectSecurity,
                long fileLength,
                string[] alternativeDataStreams,
                params string[] targetPaths)
            : base(fileType, path, alternativeDataStreams, targetPaths)
        {
            // CheckRange rejects negative lengths, so the negative branch below is reached only if
            // that check does not throw.
            ArgumentChecker.CheckRange(fileLength, 0, long.MaxValue, "FileSize");
            this.attributes.SetData(fileAttributes, creationTime, modificationTime, accessTime, objectSecurity);
            if (fileLength < 0)
            {
                this.length = -1;
            }
            else
            {
                // Directory types always record length 0, whatever size was passed.
                this.length = fileType.IsDirectory() ? 0 : fileLength;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileInfo"/> class.
        /// </summary>
        /// <param name="fileType">The file type.</param>
        /// <param name="path">The full path and file name to add.</param>
        /// <param name="fileAttributes">The flags.</param>
        /// <param name="creationTime">The creation time.</param>
        /// <param name="modificationTime">The modification time.</param>
        /// <param name="accessTime">The access time.</param>
        /// <param name="securityDescription">The file security description.</param>
        /// <param name="fileLength">Size in bytes of the file.</param>
        /// <param name="alternativeDataStreams">All stream names of alternate data streams other than the main data stream.</param>
        /// <param name="targetPaths">The target paths for symbolic or hard links.</param>
        /// <exception cref="FormatException">When fileLength is &lt; 0.</exception>
        public FileInfo(
                FileType fileType,
                string path,
                System.IO.FileAttributes fileAttributes,
                DateTime creationTime,
                DateTime modificationTime,
                DateTime accessTime,
                string securityDescription,
                long fileLength,
                string[] alternativeDataStreams,
                params string[] targetPaths)
            : base(fileType, path, alternativeDataStreams, targetPaths)
        {
            // Unlike the security-object overload, this one keeps the given length for directory
            // types too.
            ArgumentChecker.CheckRange(fileLength, 0, long.MaxValue, "FileSize");
            this.attributes.SetData(fileAttributes, creationTime, modificationTime, accessTime, securityDescription);
            if (fileLength < 0)
            {
                this.length = -1;
            }
            else
            {
                this.length = fileLength;
            }
        }

        public override IFileAttributes Attributes
        {
            get
            {
                return this.attributes;
            }
        }

        public override bool HasError
        {
            get
            {
                return false;
            }
        }

        public override Exception Error
        {
            get
            {
                return null;
            }
        }

        public override long Length
        {
            get
            {
                return this.length;
            }
        }

        public override byte[] Checksum
        {
            get
            {
                return this.checksum;
            }
            set
            {
                this.checksum = value;
            }
        }

        public override IFileInfo CopyTo(string path)
        {
            // Keeps the current file type and gives the copy no link targets.
            return this.CopyTo(this.FileType, path, System.Array.Empty<string>());
        }

        public override IFileInfo CopyTo(FileType fileType, string path, params string[] targetPaths)
        {
            // The checksum array is shared with the copy, not duplicated.
            return new FileInfo(fileType, path, this.Attributes, this.Length, this.AlternativeDataStreamNames, targetPaths)
            {
                Checksum = this.Checksum
            };
        }

        public override IFileInfo CopyToWithStreams(FileType fileType, string path, params string[] alternativeDataStreams)
        {
            // Keeps the current link targets but replaces the alternate data stream names.
            return new FileInfo(fileType, path, this.Attributes, this.Length, alternativeDataStreams, this.TargetPaths)
            {
                Checksum = this.Checksum
            };
        }

        public override void CopySecurityFrom(IFileInfo other)
        {
            ArgumentChecker.CheckNotNull(other, "other");
            // Only the descriptor string is taken over; attributes and times stay unchanged.
            this.attributes.SecurityDescription = other.Attributes.SecurityDescription;
        }
    }
}
