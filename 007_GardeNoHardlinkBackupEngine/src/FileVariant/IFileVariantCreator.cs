/*
 * Exposes the current index and the current directory variant of something that produces file
 * variants.
 */
namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
    public interface IFileVariantCreator
    {
        ulong CurrentIndex { get; }
        IFileVariant CurrentDirectory { get; }
    }
}
