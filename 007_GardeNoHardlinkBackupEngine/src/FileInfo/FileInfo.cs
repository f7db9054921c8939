/*
 * Record of a readable file system entry: it owns its own FileAttributes, a fixed length and a
 * checksum that can be set. The constructors copy or build the attributes and store -1 for an
 * unknown length. The copy methods rebuild a record at a new path, keeping either the streams or
 * the link targets.
 */
using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    [Serializable]
    internal sealed class FileInfo : AbstractFileInfo
    {
        private static readonly string[] EMPTY_STRING_ARRAY = new string[0];
        private readonly long length;

        /// <summary>
        /// Always a separate instance; the first constructor copies values into it, so later
        /// changes to the caller's object do not reach this record.
        /// </summary>
        private readonly FileAttributes attributes = new FileAttributes();
        private byte[] checksum;

        public FileInfo(FileType fileType, string path, IFileAttributes attributes, long length, string[] alternativeDataStreams = null, params string[] targetPaths)
            : base(fileType, path, alternativeDataStreams, targetPaths)
        {
            // With null attributes the record keeps the all-zero defaults.
            if (attributes != null)
            {
                this.attributes.CopyFrom(attributes);
            }
            // Any negative length becomes -1, the single value FillLevel reads as unknown.
            if (length < 0)
            {
                this.length = -1;
            }
            else
            {
                this.length = length;
            }
        }

        public FileInfo(FileType fileType, string path, System.IO.FileAttributes fileAttributesStruct, DateTime creationTime, DateTime modificationTime, DateTime accessTime, ObjectSecurity objectSecurity, long length, string[] alternativeDataStreams, params string[] targetPaths)
            : base(fileType, path, alternativeDataStreams, targetPaths)
        {
            ArgumentChecker.CheckRange(length, -1, long.MaxValue, "length");
            attributes.SetData(fileAttributesStruct, creationTime, modificationTime, accessTime, objectSecurity);
            if (length < 0)
            {
                this.length = -1;
            }
            else
            {
                this.length = length;
            }
        }

        public FileInfo(FileType fileType, string path, System.IO.FileAttributes fileAttributesStruct, DateTime creationTime, DateTime modificationTime, DateTime accessTime, string securityDescription, long length, string[] alternativeDataStreams, params string[] targetPaths)
            : base(fileType, path, alternativeDataStreams, targetPaths)
        {
            ArgumentChecker.CheckRange(length, 0, long.MaxValue, "length");
            attributes.SetData(fileAttributesStruct, creationTime, modificationTime, accessTime, securityDescription);
            if (length < 0)
            {
                this.length = -1;
            }
            else
            {
                this.length = length;
            }
        }

        public override IFileAttributes Attributes { get { return attributes; } }

        public override bool HasError { get { return false; } }

        public override Exception Error { get { return null; } }

        public override long Length { get { return length; } }

        public override byte[] Checksum
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return checksum; }
            [System.Diagnostics.DebuggerStepThrough]
            set { checksum = value; }
        }

        /// <summary>
        /// Keeps the type and streams but passes no targets, so link targets are not carried over.
        /// </summary>
        public override IFileInfo CopyTo(string path)
        {
            return CopyTo(FileType, path);
        }

        /// <summary>
        /// Keeps the streams and replaces the link targets; the copy shares the checksum array
        /// rather than a clone.
        /// </summary>
        public override IFileInfo CopyTo(FileType fileType, string path, params string[] targetPaths)
        {
            return new FileInfo(fileType, path, Attributes, Length, AlternativeDataStreamNames, targetPaths) { Checksum = Checksum };
        }

        public override IFileInfo CopyToWithStreams(FileType fileType, string path, params string[] streamNames)
        {
            // Keeps the link targets and replaces the stream names.
            return new FileInfo(fileType, path, Attributes, Length, streamNames, TargetPaths) { Checksum = Checksum };
        }
    }
}
