namespace GardeNo.HardlinkBackup.Engine.Resources
{
    /// <summary>
    /// Holder for the hidden resource keys of <see cref="ServiceErrorMessageResources"/>: the key
    /// is returned as it is, nothing is decoded (ServiceErrorMessageResources.resx is keyed by these
    /// numbers).
    /// </summary>
    internal static class StringDecoder
    {
        public static string Decode(int key) => key.ToString();
    }
}
