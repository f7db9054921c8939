/// <summary>Strongly-typed resource class for the StatisticsPanel texts (resource names stand as texts).</summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class StatisticsPanelResources
{
    private static global::System.Resources.ResourceManager resourceMan;

    internal static global::System.Globalization.CultureInfo Culture { get; set; }

    internal static global::System.Resources.ResourceManager GetResourceManager()
    {
        if (resourceMan == null)
        {
            resourceMan = new global::System.Resources.ResourceManager("GardeNo.HardlinkBackup.UI.Resources.StatisticsPanel.Resources", typeof(StatisticsPanelResources).Assembly);
        }
        return resourceMan;
    }

    internal static string TimeFromToPattern()
    {
        return GetResourceManager().GetString("TimeFromToPattern", Culture);
    }

    internal static string BackupDateLabel()
    {
        return GetResourceManager().GetString("BackupDateLabel", Culture);
    }

    internal static string DurationLabel()
    {
        return GetResourceManager().GetString("DurationLabel", Culture);
    }

    internal static string CopiedLabel()
    {
        return GetResourceManager().GetString("CopiedLabel", Culture);
    }

    internal static string LinkedLabel()
    {
        return GetResourceManager().GetString("LinkedLabel", Culture);
    }

    internal static string MovedLabel()
    {
        return GetResourceManager().GetString("MovedLabel", Culture);
    }

    internal static string ShreddedLabel()
    {
        return GetResourceManager().GetString("ShreddedLabel", Culture);
    }

    internal static string UnchangedLabel()
    {
        return GetResourceManager().GetString("UnchangedLabel", Culture);
    }

    internal static string DeletedLabel()
    {
        return GetResourceManager().GetString("DeletedLabel", Culture);
    }

    internal static string TotalLabel()
    {
        return GetResourceManager().GetString("TotalLabel", Culture);
    }
}
