/*
 * Holds the options for backing up files as plain, unvalidated get/set properties. A new instance
 * starts with every boolean option set to true, both link-traversal behaviours set to Splice, and
 * no file acceptor predicates.
 */
using System;
using GardeNo.IO.FileInfo;

namespace GardeNo.HardlinkBackup.Engine.Workers.Backup
{
    public class FileBackupSettings
    {
        private bool useBackupCopy = true;
        private bool applySecurityInformation = true;
        private bool calculateChecksums = true;
        private bool useUnbufferedForBigFiles = true;
        private bool allowAsyncFileCopy = true;
        private FileVariant.LinkTraversalBehaviour innerLinkBehaviour = FileVariant.LinkTraversalBehaviour.Splice;
        private FileVariant.LinkTraversalBehaviour outerLinkBehaviour = FileVariant.LinkTraversalBehaviour.Splice;
        /// <summary>
        /// Both acceptors start as null. Whatever reads these settings decides how a missing
        /// predicate is treated.
        /// </summary>
        private Predicate<IFileInfo> partitionFileAcceptor;
        private Predicate<IFileInfo> calcChecksumFileAcceptor;

        /// <summary>
        /// All defaults come from the field initializers. Callers change single options through the
        /// setters after construction.
        /// </summary>
        public FileBackupSettings()
        { }

        public bool UseBackupCopy
        {
            get { return useBackupCopy; }
            set { useBackupCopy = value; }
        }

        public bool ApplySecurityInformation
        {
            get { return applySecurityInformation; }
            set { applySecurityInformation = value; }
        }

        public FileVariant.LinkTraversalBehaviour InnerLinkBehaviour
        {
            get { return innerLinkBehaviour; }
            set { innerLinkBehaviour = value; }
        }

        public FileVariant.LinkTraversalBehaviour OuterLinkBehaviour
        {
            get { return outerLinkBehaviour; }
            set { outerLinkBehaviour = value; }
        }

        public bool CalculateChecksums
        {
            get { return calculateChecksums; }
            set { calculateChecksums = value; }
        }

        public bool UseUnbufferedForBigFiles
        {
            get { return useUnbufferedForBigFiles; }
            set { useUnbufferedForBigFiles = value; }
        }

        public bool AllowAsyncFileCopy
        {
            get { return allowAsyncFileCopy; }
            set { allowAsyncFileCopy = value; }
        }

        public Predicate<IFileInfo> PartitionFileAcceptor
        {
            get { return partitionFileAcceptor; }
            set { partitionFileAcceptor = value; }
        }

        public Predicate<IFileInfo> CalcChecksumFileAcceptor
        {
            get { return calcChecksumFileAcceptor; }
            set { calcChecksumFileAcceptor = value; }
        }
    }
}
