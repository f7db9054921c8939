/*
 * Lists the kinds of walk step: a file, entering a directory, or finishing one.
 */
namespace GardeNo.HardlinkBackup.Engine.FileIterator
{
    public enum IteratedFileType
    {
        File = 0,
        EnteringDirectory = 1,
        FinishingDirectory = 2,
    }
}
