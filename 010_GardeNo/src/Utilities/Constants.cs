namespace GardeNo.Utilities
{
    /// <summary>Formats shared by the programs.</summary>
    public static class Constants
    {
        /// <summary>Date and time as used in directory and file names (no characters a path forbids).</summary>
        public const string TIME_FORMAT_DIRECTORY_NAME = "yyyy-MM-dd_HH_mm_ss";
    }
}
