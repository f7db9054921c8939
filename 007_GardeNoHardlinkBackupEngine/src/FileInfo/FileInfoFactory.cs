/*
 * Builds file records from values the caller already holds, without reading the file system.
 */
using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Access;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.Engine.FileInfo
{
    public static class FileInfoFactory
    {
        /// <summary>
        /// For callers that know only a modification time. Attributes are zero, creation and access
        /// times are DateTime.MinValue and there are no access rules, so FillLevel can show only
        /// the path, the modification time and a non-negative length.
        /// </summary>
        public static IFileInfo CreateFileInfo(FileType fileType, string path, DateTime modificationTime, long fileLength = -1, string[] alternativeDataStreams = null, params string[] targetPaths)
        {
            return CreateFileInfo(
                    fileType: fileType,
                    path: path,
                    attributes: default(System.IO.FileAttributes),
                    creationTime: DateTime.MinValue,
                    modificationTime: modificationTime,
                    accessTime: DateTime.MinValue,
                    objectSecurity: null,
                    fileLength: fileLength,
                    alternativeDataStreams: alternativeDataStreams,
                    targetPaths: targetPaths);
        }

        /// <summary>
        /// Its only caller passes null security, which leaves the SDDL text null.
        /// </summary>
        private static IFileInfo CreateFileInfo(FileType fileType, string path, System.IO.FileAttributes attributes, DateTime creationTime, DateTime modificationTime, DateTime accessTime, ObjectSecurity objectSecurity, long fileLength, string[] alternativeDataStreams, string[] targetPaths)
        {
            return new FileInfo(fileType, path, attributes, creationTime, modificationTime, accessTime, objectSecurity, fileLength, alternativeDataStreams, targetPaths);
        }

        /// <summary>
        /// Takes the access rules as SDDL text, stored unchanged.
        /// </summary>
        public static IFileInfo CreateFileInfo(FileType fileType, string path, System.IO.FileAttributes attributes, DateTime creationTime, DateTime modificationTime, DateTime accessTime, string securityDescription, long fileLength, string[] alternativeDataStreams = null, params string[] targetPaths)
        {
            return new FileInfo(fileType, path, attributes, creationTime, modificationTime, accessTime, securityDescription, fileLength, alternativeDataStreams, targetPaths);
        }
    }
}
