/*
 * Declares file access that copies attributes, times and security from a source path onto a
 * target, or applies them from an IFileAttributes object.
 */
namespace GardeNo.IO.FileAccess
{
    /// <summary>File access for copying and applying file attributes.</summary>
    public interface IFileAccessAttributes : IFileAccess
    {
        /// <summary>
        /// Each flag selects one part to copy. Security info is off unless the caller asks for it.
        /// </summary>
        IFileSystemEntryInfo CopyAttributes(string sourcePath, string targetPath, bool attributes = true, bool creationDate = true, bool modificationDate = true, bool lastAccessDate = true, bool securityInfo = false);
        IFileSystemEntryInfo ApplyFileAttributes(string targetPath, IFileAttributes fileAttributes, bool attributes = true, bool creationDate = true, bool modificationDate = true, bool lastAccessDate = true, bool securityInfo = false);
    }
}
