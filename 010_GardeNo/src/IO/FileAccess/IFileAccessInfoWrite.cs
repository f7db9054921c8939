namespace GardeNo.IO.FileAccess
{
    /// <summary>File access for reading entry information and writing files and their attributes.</summary>
    public interface IFileAccessInfoWrite : IFileAccessInfoRead, IFileAccessBasic, IFileAccessAttributes
    {
    }
}
