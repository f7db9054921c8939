/// <summary>Strongly-typed resource class for the BackupModePage texts (resource names stand as texts).</summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class BackupModePageResources
{
    private static global::System.Resources.ResourceManager resourceMan;

    internal static global::System.Globalization.CultureInfo Culture { get; set; }

    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.UI.Resources.BackupModePage.Resources", typeof(BackupModePageResources).Assembly);
        }
        return resourceMan;
    }

    internal static string AllNetworks()
    {
        return GetResourceManager().GetString("AllNetworks", Culture);
    }

    internal static string BackupModeDescription()
    {
        return GetResourceManager().GetString("BackupModeDescription", Culture);
    }

    internal static string WaitForTargetToggleSwitchFalseContent()
    {
        return GetResourceManager().GetString("WaitForTargetToggleSwitchFalseContent", Culture);
    }

    internal static string WaitForTargetToggleSwitchTrueContent()
    {
        return GetResourceManager().GetString("WaitForTargetToggleSwitchTrueContent", Culture);
    }

    internal static string BackupModeLabel()
    {
        return GetResourceManager().GetString("BackupModeLabel", Culture);
    }

    internal static string FinishActionLabel()
    {
        return GetResourceManager().GetString("FinishActionLabel", Culture);
    }

    internal static string WaitForTargetLabel()
    {
        return GetResourceManager().GetString("WaitForTargetLabel", Culture);
    }

    internal static string OfflineTimeoutLabel()
    {
        return GetResourceManager().GetString("OfflineTimeoutLabel", Culture);
    }
}
