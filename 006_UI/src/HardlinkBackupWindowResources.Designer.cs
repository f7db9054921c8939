/// <summary>Strongly-typed resource class for the HardlinkBackupWindow texts (resource names stand as texts).</summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class HardlinkBackupWindowResources
{
    private static global::System.Resources.ResourceManager resourceMan;

    internal static global::System.Globalization.CultureInfo Culture { get; set; }

    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.UI.Resources.HardlinkBackupWindow.Resources", typeof(HardlinkBackupWindowResources).Assembly);
        }
        return resourceMan;
    }

    internal static string BackupOverviewPageTabHeader()
    {
        return GetResourceManager().GetString("BackupOverviewPageTabHeader", Culture);
    }

    internal static string BackupProgressPageTabHeader()
    {
        return GetResourceManager().GetString("BackupProgressPageTabHeader", Culture);
    }

    internal static string SummaryPageTabHeader()
    {
        return GetResourceManager().GetString("SummaryPageTabHeader", Culture);
    }

    internal static string HomeButtonContent()
    {
        return GetResourceManager().GetString("HomeButtonContent", Culture);
    }

    internal static string SettingsButtonContent()
    {
        return GetResourceManager().GetString("SettingsButtonContent", Culture);
    }

    internal static string InfoButtonContent()
    {
        return GetResourceManager().GetString("InfoButtonContent", Culture);
    }

    internal static string HelpButtonContent()
    {
        return GetResourceManager().GetString("HelpButtonContent", Culture);
    }
}
