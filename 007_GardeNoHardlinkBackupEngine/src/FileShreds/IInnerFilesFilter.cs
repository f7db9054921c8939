/*
 * Computes inner target file paths for a set of source paths, given a reference target path.
 */
namespace GardeNo.HardlinkBackup.Engine.FileShreds
{
    public interface IInnerFilesFilter
    {
        string[] GetInnerTargetFilePaths(string referenceTaregetPath, string[] sourcePaths, bool isDirectory = false);
    }
}
