namespace GardeNo.Utilities
{
    /// <summary>Localizes short state words; no translations ship, so a word stands for itself.</summary>
    public static class Localizer
    {
        public static string LocalizeString(string key) => key;
    }
}
