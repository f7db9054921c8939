namespace GardeNo.HardlinkBackup.Engine.DS
{
    /// <summary>
    /// Holders for the hidden strings of FileVersionKey (LockedStrings.*, Locale.String(L.*)). The
    /// texts are not restored: each member returns its own name.
    /// </summary>
    internal static class LockedStrings
    {
        public const string c0023f761 = nameof(c0023f761);
        public const string c0023f766 = nameof(c0023f766);
        public const string c0023f767 = nameof(c0023f767);
        public const string c0023f769 = nameof(c0023f769);
        public const string c0023f76d = nameof(c0023f76d);
        public const string c0023f76e = nameof(c0023f76e);
        public const string c0023f789 = nameof(c0023f789);
    }

    internal static class L
    {
        public const string c0028b31 = nameof(c0028b31);
        public const string c0028b37 = nameof(c0028b37);
        public const string c0028b39 = nameof(c0028b39);
    }

    internal static class Locale
    {
        public static string String(string key) => key;
    }
}
