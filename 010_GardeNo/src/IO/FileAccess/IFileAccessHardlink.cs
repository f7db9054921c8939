/*
 * Adds hard links to the basic file access: creating a link to an existing file and listing the
 * paths linked to a file.
 */
using System.Collections.Generic;

namespace GardeNo.IO.FileAccess
{
    /// <summary>File access supporting hard links.</summary>
    public interface IFileAccessHardlink : IFileAccessBasic, IFileAccessBasicRead, IFileAccess
    {
        void CreateHardlink(string sourceFile, string destinationFile, bool overwrite = false);
        string[] GetHardlinks(string path);
        IEnumerable<string> EnumerateHardlinks(string path);
    }
}
