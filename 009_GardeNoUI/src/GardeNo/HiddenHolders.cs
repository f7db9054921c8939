using System;

namespace GardeNo
{
    /// <summary>
    /// Holder for the obfuscator's string table that HtmlConstants reads (o.fn(key)). The table is not part of the
    /// sources, so each lookup returns its own key as text; nothing is decoded.
    /// </summary>
    internal static class o
    {
        internal static string fn(int key) => key.ToString();
    }

    /// <summary>
    /// Holder for the obfuscated native calls of SafeHandles.cs (handle release functions). The natives are not part of the
    /// sources: ko does nothing, kh reports success.
    /// </summary>
    internal static class al
    {
        internal static void ko(IntPtr handle) { }
        internal static bool kh(IntPtr handle) => true;
    }
}
