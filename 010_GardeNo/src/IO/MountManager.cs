namespace GardeNo.IO
{
    /// <summary>Names of the file system's mount and stream syntax.</summary>
    public static class MountManager
    {
        /// <summary>Prefix of an alternate data stream name ("file:stream").</summary>
        public const string ADS_PREFIX = ":";
    }
}
