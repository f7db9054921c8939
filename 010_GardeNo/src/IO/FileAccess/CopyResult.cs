/*
 * Holds the outcome of a copy: byte count, optional entry info, optional checksum and alternative
 * data stream names, all read-only. Null stream names become an empty array, and missing entry
 * info gives no warnings, so callers need not null-check these.
 */
using System;
using System.Linq;
using GardeNo.IO.Hash;

namespace GardeNo.IO.FileAccess {
    public class CopyResult {
        /// <summary>
        /// Forwards with no alternative data stream names.
        /// </summary>
        public CopyResult(long fileSize, IFileSystemEntryInfo fileSystemEntryInfo = null, byte[] checksum = null) :
            this(
                fileSize, fileSystemEntryInfo, checksum, null) { }

        public CopyResult(long fileSize, IFileSystemEntryInfo fileSystemEntryInfo = null, byte[] checksum = null, string[] alternativeDataStreamNames = null) {
            this.fileSize        = fileSize;
            this.fileSystemEntryInfo = fileSystemEntryInfo;
            this.checksum        = checksum;
            if ((this.alternativeStreamNames = alternativeDataStreamNames) == null) {
                this.alternativeStreamNames = new string[0];
            }
        }

        public string[] AlternativeStreamNames { get { return alternativeStreamNames; } }

        public Exception[] Warnings {
            get {
                if (fileSystemEntryInfo == null) {
                    return new Exception[0];
                }

                // A new array is built on each read, so changing it leaves the entry info's
                // warnings untouched.
                return fileSystemEntryInfo.Warnings.ToArray();
            }
        }
        
        public byte[] Checksum { get { return checksum; } }

        public IFileSystemEntryInfo FileSystemEntryInfo { get { return fileSystemEntryInfo; } }

        public long FileSize { get { return fileSize; } }

        private readonly byte[]                       checksum;
        private readonly IFileSystemEntryInfo         fileSystemEntryInfo;
        private readonly long                         fileSize;
        private readonly string[]                     alternativeStreamNames;
    }
}
