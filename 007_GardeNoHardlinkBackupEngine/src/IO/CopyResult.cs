/*
 * Holds the outcome of one file copy: target size, the target's attribute data, an optional
 * checksum, alternate data stream names and the warnings collected on the way. Both constructors
 * end in the longer one, which replaces null arrays with empty ones, so AlternativeStreamNames and
 * Warnings are never null while Checksum and FileAttributes may be. Values are fixed at
 * construction and the getters return the stored references directly.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// Object that encapsulates the result of a file copy operation.
    /// </summary>
    public class CopyResult
    {
        /// <summary>
        /// The fields are readonly references, but the arrays behind them can still be changed
        /// element by element by any code holding them, including callers of the getters.
        /// </summary>
        private readonly Exception[] warnings;
        private readonly byte[] checksum;
        private readonly IFileAttributeData fileAttributes;
        private readonly long fileSize;
        private readonly string[] alternativeStreamNames;


        /// <summary>
        /// Create a new instance of <see cref="CopyResult"/>.
        /// </summary>    
        /// <param name="fileSize">Size of target file.</param>
        /// <param name="fileAttributes">Attributes from target file or directory.</param>
        /// <param name="checksum">Calculated checcksum of target file or <see langword="null"/> if <paramref name="checksum"/> was not calculated.</param>
        /// <param name="warnings">Non exceptional errors encountered during file copy.</param>
        public CopyResult(long fileSize, IFileAttributeData fileAttributes = null, byte[] checksum = null, params Exception[] warnings) : this(fileSize, fileAttributes, checksum, null, warnings)
        {
        }


        /// <summary>
        /// Create a new instance of <see cref="CopyResult"/>.
        /// </summary>    
        /// <param name="fileSize">Size of target file.</param>
        /// <param name="fileAttributes">Attributes from target file or directory.</param>
        /// <param name="checksum">Calculated checcksum of target file or <see langword="null"/> if <paramref name="checksum"/> was not calculated.</param>
        /// <param name="alternativeDataStreamNames">Names of alternative data streams.</param>
        /// <param name="warnings">Non exceptional errors encountered during file copy.</param>
        public CopyResult(long fileSize, IFileAttributeData fileAttributes = null, byte[] checksum = null, string[] alternativeDataStreamNames = null, params Exception[] warnings)
        {
            this.fileSize = fileSize;
            this.fileAttributes = fileAttributes;
            this.checksum = checksum;

            // The shorter constructor forwards null here, which becomes an empty array, so callers
            // can iterate AlternativeStreamNames without a null check.
            if (alternativeDataStreamNames == null)
                this.alternativeStreamNames = new string[0];
            else
                this.alternativeStreamNames = alternativeDataStreamNames;


            // A call without warning arguments already yields an empty params array; an explicit
            // null is replaced as well, so Warnings is never null.
            if (warnings == null)
                this.warnings = new Exception[0];
            else
                this.warnings = warnings;
        }


        /// <summary>
        /// Names of alternative data streams.
        /// </summary>
        public string[] AlternativeStreamNames
        {
            get { return alternativeStreamNames; }
        }


        /// <summary>
        /// Non exceptional errors encountered during file copy.
        /// </summary>
        public Exception[] Warnings
        {
            get { return warnings; }
        }


        /// <summary>
        /// Checksum of target file or <see langword="null"/> if the checksum was not calculated.
        /// </summary>
        public byte[] Checksum
        {
            get { return checksum; }
        }


        /// <summary>
        /// Attributes from target file or directory.
        /// </summary>
        public IFileAttributeData FileAttributes
        {
            get { return fileAttributes; }
        }


        /// <summary>
        /// Size of target file.
        /// </summary>
        public long FileSize
        {
            get { return fileSize; }
        }
    }
}
