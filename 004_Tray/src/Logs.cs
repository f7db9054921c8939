/*
 * Holder for the tray's hidden log strings (Program.cs). Their texts are not known here; each member returns
 * its own key.
 */
internal static class Logs
{
    internal static string Jalnovia_1 => nameof(Jalnovia_1);
    internal static string Jalnovia_2 => nameof(Jalnovia_2);
    internal static string Jalnovia_3 => nameof(Jalnovia_3);
    internal static string Jalnovia_4 => nameof(Jalnovia_4);
    internal static string Jalnovia_5 => nameof(Jalnovia_5);
    internal static string Jalnovia_6 => nameof(Jalnovia_6);
    internal static string Jalnovia_7 => nameof(Jalnovia_7);
    internal static string Jalnovia_8 => nameof(Jalnovia_8);
}
