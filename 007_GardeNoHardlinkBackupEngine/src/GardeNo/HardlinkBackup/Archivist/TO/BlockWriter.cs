/*
 * Splits a file into blocks of up to 128 KiB and stores each block as its own file in a folder
 * named after the file plus ".parts". Each block file is named by the MD5 checksum of its
 * contents. WriteBlocks opens the source and calls ReadWriteBlock repeatedly, reporting each
 * returned name through the callback. Meanwhile every byte goes into one running MD5, whose
 * checksum string WriteBlocks returns. The buffer and the running hash are shared with
 * ReadWriteBlock, so blocks must be handled in file order for the whole-file checksum to come out
 * right.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Alphaleonis.Win32.Filesystem;

using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.Utilities;

using FileAccess = Alphaleonis.Win32.Filesystem.FileAccess;
using FileMode = Alphaleonis.Win32.Filesystem.FileMode;
using FileOptions = Alphaleonis.Win32.Filesystem.FileOptions;
using FileShare = Alphaleonis.Win32.Filesystem.FileShare;

namespace GardeNo.HardlinkBackup.Archivist.TO
{
    public class BlockWriter
    {
        public const string FILE_PARTS_EXTENSION = ".parts";
        /// <summary>
        /// 131072 bytes is 128 KiB; every block is full except possibly the last one of a file.
        /// </summary>
        public const uint BLOCKSIZE = 131072;

        public static HashAlgorithm CreateHashAlgorithm()
        {
            return new MD5CryptoServiceProvider();
        }

        public static string WriteBlocks(string fileName, Action<string> blockAdded, FileSystem fileSystem = null)
        {
            ArgumentChecker.CheckNotNull(fileName, "fileName");
            if (fileSystem == null)
            {
                fileSystem = FileSystem.Instance;
            }

            FileStream fs = null;
            HashAlgorithm hashAlgorithm = BlockWriter.CreateHashAlgorithm();
            string blocksFolderName = fileName + FILE_PARTS_EXTENSION;

            // A plain file already sitting at the folder path is rejected, because block files
            // could not be created beneath it.
            if (!fileSystem.DirectoryExists(blocksFolderName))
            {
                if (fileSystem.FileExists(blocksFolderName))
                {
                    throw new ArgumentException(string.Format(@"The path ""{0}"" does already exist.", blocksFolderName));
                }

                try
                {
                    fileSystem.CreateDirectory(blocksFolderName);
                }
                catch
                {
                    // Is it exists? Then everything's fine with it.
                    if (!fileSystem.DirectoryExists(blocksFolderName))
                    {
                        throw new ArgumentException(string.Format(@"The path ""{0}"" must exist.", blocksFolderName));
                    }
                }
            }

            fs = Alphaleonis.Win32.Filesystem.File.Open(
                fileName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                FileOptions.SequentialScan | FileOptions.BackupSemantics | FileOptions.ReadOnly);

            byte[] buffer = new byte[BLOCKSIZE];

            int bytesRead = 0;

            try
            {
                // The loop always ends with a call that reads nothing, and blockAdded receives
                // null for that call. For example, a 262144-byte file reports two block names and
                // then null; an empty file reports null only.
                do
                {
                    string blockName = BlockWriter.ReadWriteBlock(fs, blocksFolderName, buffer, hashAlgorithm, out bytesRead);
                    blockAdded(blockName);
                } while (bytesRead > 0);

                // An empty final transform completes the whole-file hash; Hash can only be read
                // after this call.
                hashAlgorithm.TransformFinalBlock(buffer, 0, 0);
            }
            finally
            {
                fs.Close();
            }

            return FileChangeInfo.CheckSumToString(hashAlgorithm.Hash);
        }

        private static string ReadWriteBlock(
            FileStream fs,
            string blocksFolderName,
            byte[] buffer,
            HashAlgorithm hashAlgorithm,
            out int bytesRead)
        {
            int countOfBytesRead = 0;
            int currentBytesRead;
            int partIndex;

            // make sure the complete block has been read
            while (countOfBytesRead < buffer.Length)
            {
                // Read may return fewer bytes than requested, so reading continues into the rest
                // of the buffer until it is full or Read returns 0 at end of stream.
                currentBytesRead = fs.Read(buffer, countOfBytesRead, buffer.Length - countOfBytesRead);
                if (currentBytesRead <= 0)
                {
                    break;
                }

                countOfBytesRead += currentBytesRead;
            }

            bytesRead = countOfBytesRead;

            // With nothing read, no block file is written and the running hash is left unchanged.
            if (bytesRead <= 0)
            {
                return null;
            }

            partIndex = 0;
            while (partIndex < bytesRead)
            {
                // The output buffer and offset are the same as the input's, so the block data
                // stays intact for the hashing and writing that follow.
                partIndex += hashAlgorithm.TransformBlock(buffer, partIndex, bytesRead, buffer, partIndex);
            }

            // A separate MD5 over only this block gives a name derived from its content, so
            // identical blocks map to the same file name.
            HashAlgorithm partHashAlgorithm = BlockWriter.CreateHashAlgorithm();

            partIndex = 0;
            while (partIndex < bytesRead)
            {
                partIndex += partHashAlgorithm.TransformBlock(buffer, partIndex, bytesRead, buffer, partIndex);
            }

            partHashAlgorithm.TransformFinalBlock(buffer, 0, 0);

            string currentBlockName = FileChangeInfo.CheckSumToString(partHashAlgorithm.Hash);

            string newBlockFilename = PathUtilities.CombinePaths(blocksFolderName, currentBlockName);
            
            // File.Create replaces any existing file of this name, which holds a block with the
            // same checksum; 4096 is the stream buffer size.
            FileStream newBlockFile = Alphaleonis.Win32.Filesystem.File.Create(
                                                    newBlockFilename, 
                                                    4096,
                                                    FileOptions.BackupSemantics);
            try
            {
                // Only bytesRead bytes are written, so a short last block keeps its true length,
                // and leftover bytes from an earlier full block in the shared buffer are not
                // stored.
                newBlockFile.Write(buffer, 0, bytesRead);
            }
            finally
            {
                newBlockFile.Close();
            }

            return currentBlockName;
        }
    }
}
